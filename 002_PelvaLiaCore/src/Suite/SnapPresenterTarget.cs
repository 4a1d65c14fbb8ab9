namespace PelvaLia.Core.Suite;

/// <summary>Where a SnapPresenter computer is reached, whether that is loopback, and the identity and
/// name it is remembered under.</summary>
public sealed record SnapPresenterTarget(string Host, int Port, bool IsLoopback, string InstanceId, string AddressKey, string Name);

using System;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>One camera waiting for a decision — a registration or an admission ask.</summary>
public sealed record PendingRow(
    Guid RegistrationId,
    Guid DeviceId,
    string NameWithModel,
    string RequestedText,
    bool CanDecideMore);

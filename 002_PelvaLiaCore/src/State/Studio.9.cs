using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaLia.Core.State;

public partial class Studio : ObservableObject, IDisposable
{
}

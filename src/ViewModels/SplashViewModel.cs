using CommunityToolkit.Mvvm.ComponentModel;

namespace CyreMex.Avalonia.ViewModels;

/// <summary>The splash's texts while App runs the start-up steps.</summary>
public partial class SplashViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusText = "Starting...";

    [ObservableProperty]
    private string _detailText = string.Empty;

    [ObservableProperty]
    private bool _isBusy = true;
}

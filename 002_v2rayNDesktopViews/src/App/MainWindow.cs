using Avalonia.Controls;
using ReactiveUI.Avalonia;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>The main window: it hosts the shell, which holds every screen.</summary>
public class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow()
    {
        ViewModel = new MainWindowViewModel();
        Title = ServiceLib.Global.AppName;
        Width = 1000;
        Height = 680;
        MinWidth = 800;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new FennenorShellView(this);
    }
}

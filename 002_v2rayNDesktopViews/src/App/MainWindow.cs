using Avalonia.Controls;
using Avalonia.Layout;
using ReactiveUI.Avalonia;
using ServiceLib.Common;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The main window. It hosts the shell once the shell's files are in the build; until then it
/// shows the parts that are.
/// </summary>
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
        Content = new TextBlock
        {
            Text = $"{ServiceLib.Global.AppName} v{Utils.GetVersionInfo()}",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>The plain connect screen: the connect toggle and the connection state.</summary>
public class StatusBarView : ReactiveUserControl<StatusBarViewModel>
{
    public StatusBarView()
    {
        // Uses the shared view model instance. The data context is set so the by-name bindings
        // below resolve against it.
        ViewModel = StatusBarViewModel.Instance;
        DataContext = ViewModel;
        var toggle = new Button { MinWidth = 180, Padding = new Thickness(20, 10), HorizontalContentAlignment = HorizontalAlignment.Center };
        toggle.Classes.Add("fennenor-flat-cta");
        toggle.Bind(ContentControl.ContentProperty, new Binding(nameof(StatusBarViewModel.ConnectButtonText)));
        toggle.Bind(Button.CommandProperty, new Binding(nameof(StatusBarViewModel.ToggleConnectCmd)));
        var state = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        // The state line shows the view model's TurbinePose text.
        state.Bind(TextBlock.TextProperty, new Binding(nameof(StatusBarViewModel.TurbinePose)));
        Content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Children = { toggle, state },
        };
    }
}

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using ServiceLib.Events;

namespace v2rayN.Desktop;

/// <summary>The Avalonia application: Fluent theme, then the main window over the loaded config.</summary>
public class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.MainWindow();
            desktop.ShutdownRequested += (_, _) => AppEvents.AppExitRequested.Publish();
        }
        base.OnFrameworkInitializationCompleted();
    }
}

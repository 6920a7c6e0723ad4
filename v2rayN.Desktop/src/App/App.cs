using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ServiceLib.Events;
using ServiceLib.Fennenor.Journal;

namespace v2rayN.Desktop;

/// <summary>The Avalonia application: Fluent theme, then the main window over the loaded config.</summary>
public class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The app's palette, sizes, icons and flags, then the style classes the views set.
        var baseUri = new Uri("avares://DorbeTec/");
        Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri("avares://DorbeTec/src/App/FennenorTheme.axaml") });
        Styles.Add(new StyleInclude(baseUri) { Source = new Uri("avares://DorbeTec/src/App/FennenorStyles.axaml") });
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.MainWindow();
            // The UI thread's liveness is journalled while the window is up.
            var stallWatch = FennenorUiStallWatch.StartDefault(a => Dispatcher.UIThread.Post(a));
            desktop.MainWindow.Opened += (_, _) => stallWatch.SetActive(true);
            desktop.MainWindow.Closed += (_, _) => stallWatch.SetActive(false);
            desktop.ShutdownRequested += (_, _) => AppEvents.AppExitRequested.Publish();
        }
        base.OnFrameworkInitializationCompleted();
    }
}

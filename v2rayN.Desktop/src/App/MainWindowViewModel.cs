using ReactiveUI.Primitives;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Handler;

namespace v2rayN.Desktop.ViewModels;

/// <summary>The main window's view model.</summary>
public class MainWindowViewModel : ReactiveObject
{
    /// <summary>Opens the option settings: the saved config file, in the system's editor.</summary>
    public ReactiveCommand<RxVoid, RxVoid> OptionSettingCmd { get; } =
        ReactiveCommand.Create(() => ProcUtils.ProcessStart(Utils.GetConfigPath(ServiceLib.Global.ConfigFileName)));
}

/*
 * Declares part of a home view user control that is bound to a StatusBarViewModel and implements
 * IFennenorModalHost, holding one fixed ten-second interval.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ServiceLib.Handler;
using ServiceLib.Handler.SysProxy;
using ServiceLib.Models;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using v2rayN.Desktop.ViewModels;
using v2rayN.Desktop.Views.Cyviro;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The single home view for DorbeTec.
/// </summary>
public partial class DorbeTecHomeView : ReactiveUserControl<StatusBarViewModel>, IFennenorModalHost
{
    /// <summary>
    /// Static and readonly, so a single ten-second value is set once for the type and shared by
    /// every instance; changing it changes the interval for all views together.
    /// </summary>
    private static readonly TimeSpan AccountRetryEvery = TimeSpan.FromSeconds(10);
}

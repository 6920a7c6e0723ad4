/*
 * Holds one static, settable flag on the purchase dialog that every instance shares, seeded from
 * the reduced-motion setting.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;
using Avalonia.Threading;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views
{
    public partial class FennenorPurchaseDialog : UserControl
    {
        /// <summary>
        /// FennenorReduceMotion.IsReduced is read once, when static state initializes, so later
        /// changes to it don't carry over unless code sets KassaStill again.
        /// </summary>
        internal static bool KassaStill { get; set; } = FennenorReduceMotion.IsReduced;
    }
}

/*
 * Builds a vertical stack panel whose item spacing follows the shared "Fennenor.Space.3" resource.
 */
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

public partial class FennenorServersView : UserControl
{
    private static StackPanel CreateSpacedPanel()
    {
        var panel = new StackPanel();
        // A dynamic resource binding, unlike a fixed value, resolves once the panel joins the tree
        // and updates whenever that resource changes.
        panel[!StackPanel.SpacingProperty] = new DynamicResourceExtension("Fennenor.Space.3");
        return panel;
    }
}

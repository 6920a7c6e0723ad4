using Avalonia.Controls;

namespace v2rayN.Desktop.Views;

public partial class FennenorServersView : UserControl
{
    /// <summary>
    /// Tile filter modes for this view; values are explicit integers.
    /// </summary>
    private enum ServerFilter
    {
        All = 0,
        Favorites = 1,
        Recent = 2
    }
}

using Avalonia.Controls;

namespace v2rayN.Desktop.Views;

public partial class FennenorServersView : UserControl
{
    /// <summary>
    /// Filter modes of the server list; values are explicit integers.
    /// </summary>
    private enum ServerFilter
    {
        All = 0,
        Favorites = 1,
        Recent = 2
    }
}

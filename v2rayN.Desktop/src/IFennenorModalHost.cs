namespace v2rayN.Desktop.Views;

/// <summary>A screen that opens modal overlays of its own; the shell closes them when the tab changes.</summary>
public interface IFennenorModalHost
{
    void CloseModals();
}

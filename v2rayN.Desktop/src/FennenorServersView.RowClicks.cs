/*
 * Handles two kinds of clicks on server rows, each reading the row from the sender's DataContext:
 * the favorite button toggles that server's favorite status and rebuilds the list, while releasing
 * the pointer on a row applies that server.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ServiceLib.Common;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views
{
    public partial class FennenorServersView : UserControl
    {
        private async void RowFav_Click(object? sender, RoutedEventArgs e)
        {
            // Stops the Click event from bubbling further up the tree.
            e.Handled = true;
            // Rows without a code have nothing to toggle, so they are ignored.
            if (sender is not Control { DataContext: FennenorServerRow row }
                || row.Code.IsNullOrEmpty())
            {
                return;
            }

            try
            {
                await StatusBarViewModel.Instance.ToggleFavoriteServerAsync(row.Code);
                // Rebuilds the rows so they show the new favorite state.
                RebuildRows();
            }
            catch (Exception ex)
            {
                // This handler is async void, so the error is logged here rather than being
                // allowed to escape.
                Logging.SaveLog("FennenorServersView RowFav_Click", ex);
            }
        }

        // Click on a card row → apply that server.
        private async void ServerList_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is not Control { DataContext: FennenorServerRow row })
            {
                return;
            }
            await ApplySelectionAsync(row);
        }
    }
}

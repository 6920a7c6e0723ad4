using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ReactiveUI.Avalonia;
using ServiceLib.Models.Dto;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The plain server list over the saved profiles. The shell always creates one: its view model is
/// the source of the server choice, also when the Fennenor list is shown instead.
/// </summary>
public class ProfilesView : ReactiveUserControl<ProfilesViewModel>
{
    public ProfilesView(MainWindow? owner)
    {
        ViewModel = new ProfilesViewModel();
        DataContext = ViewModel;
        var list = new ListBox
        {
            Margin = new Thickness(24, 56, 24, 24),
            ItemTemplate = new FuncDataTemplate<ProfileItemModel>((p, _) => new TextBlock
            {
                Text = p is null ? string.Empty : string.IsNullOrEmpty(p.SubRemarks) ? p.Remarks : $"{p.Remarks}  ({p.SubRemarks})",
                FontWeight = p?.IsActive == true ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal,
            }),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ProfilesViewModel.ProfileItems)));
        list.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(nameof(ProfilesViewModel.SelectedProfile)) { Mode = BindingMode.TwoWay });
        // A double click makes the picked profile the one the next connect runs.
        list.DoubleTapped += async (_, _) => await ViewModel!.SetDefaultServerSelectionOnly();
        Content = list;
    }
}

using System.Reactive.Linq;
using ReactiveUI;
using ServiceLib.Base;

namespace ServiceLib.ViewModels;

/// <summary>The saved profiles as server rows, and the selected one: the source of the server choice.</summary>
public class ProfilesViewModel : MyReactiveObject
{
    private ProfileItemModel? _selectedProfile;
    private IReadOnlyList<ProfileItemModel> _profileItems = [];
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    public ProfileItemModel? SelectedProfile
    {
        get => _selectedProfile;
        set => this.RaiseAndSetIfChanged(ref _selectedProfile, value);
    }

    /// <summary>Every saved profile; the one the core runs is marked active.</summary>
    public IReadOnlyList<ProfileItemModel> ProfileItems
    {
        get => _profileItems;
        private set => this.RaiseAndSetIfChanged(ref _profileItems, value);
    }

    public ProfilesViewModel(Func<EViewAction, object, Task<bool>>? updateView = null)
    {
        _config ??= AppManager.Instance.Config;
        _updateView = updateView;
        AppEvents.ProfilesRefreshRequested.AsObservable().Subscribe(_ => RefreshServersAsync());
        _ = RefreshServersAsync();
    }

    /// <summary>Reloads the rows from the saved profiles.</summary>
    public async Task RefreshServersAsync()
    {
        var subs = await AppManager.Instance.SubItems().ConfigureAwait(false);
        var profiles = await AppManager.Instance.ProfileItems(null).ConfigureAwait(false);
        List<ProfileItemModel> items = [.. profiles.Select(p => new ProfileItemModel
        {
            IndexId = p.IndexId,
            Remarks = p.Remarks,
            SubRemarks = subs.FirstOrDefault(s => s.Id == p.Subid)?.Remarks ?? string.Empty,
            IsActive = p.IndexId == _config.IndexId,
        })];
        // Set on the thread the view model was made on (the UI thread in the program), as the
        // refresh request may come from any thread.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            ProfileItems = items;
        }
        else
        {
            _ui.Post(_ => ProfileItems = items, null);
        }
    }

    /// <summary>
    /// Makes the selected profile the one the core runs next, without restarting a running core.
    /// </summary>
    public async Task SetDefaultServerSelectionOnly()
    {
        var indexId = SelectedProfile?.IndexId;
        if (indexId.IsNullOrEmpty() || indexId == _config.IndexId)
        {
            return;
        }

        if (await ConfigHandler.SetDefaultServerIndex(_config, indexId).ConfigureAwait(false) == 0)
        {
            await RefreshServersAsync().ConfigureAwait(false);
        }
    }
}

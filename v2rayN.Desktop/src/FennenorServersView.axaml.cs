/*
 * Builds the rows of a server picker and handles clicks on them. BuildApiRows turns a server-list
 * response into rows. It puts an Auto row first, pairs each server with a saved profile through
 * the profiles' remarks, and hides load telemetry when freshness reports that the last list was
 * not live. BuildFallbackRows makes plain rows straight from saved profiles. A row click runs
 * ApplySelectionAsync, which selects the matching profile, saves the choice, records recents and
 * the journal entry, then rebuilds the rows. A group-header click toggles that country in
 * _collapsedCountries and renders the rows again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;
using ServiceLib.Resx;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class FennenorServersView : UserControl
{
    private static readonly TimeSpan EmptyListRetryDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A country's position in this array is its rank for sorting, so "DE" gets rank 1.
    /// </summary>
    private static readonly string[] CountryOrder =
        ["NL", "DE", "LV", "MD"];

    /// <summary>
    /// Takes focus only while the view is visible and focus is not already inside it, so a child
    /// that holds focus keeps it.
    /// </summary>
    private void FocusIfVisible()
    {
        if (IsEffectivelyVisible && !IsKeyboardFocusWithin)
        {
            Focus();
        }
    }

    /// <summary>API rows carry richer metadata (load/flag); saved rows provide runtime profile bindings.</summary>
    private List<FennenorServerRow> BuildApiRows(
        ServiceLib.Fennenor.Account.Models.ServerListResponse servers,
        List<ServiceLib.Models.Dto.ProfileItemModel> profiles,
        string? pickedCode,
        string? activeIndexId)
    {
        var profileRemarks = profiles.Select(p => p.Remarks).ToList();
        var favorites = StatusBarViewModel.Instance.FennenorFavoriteServerCodes;
        var freshness = StatusBarViewModel.Instance.GetOrCreateFreshness();
        // Only an explicit false hides load values; a null freshness service or a null flag still
        // shows them.
        var trustTelemetry = freshness?.LastServersAreLive != false;

        // A saved code counts only if it matches a listed server, ignoring case. A stale code that
        // no longer appears leaves effectivePickedCode null, so the Auto row is selected instead.
        var pickMatched = pickedCode.IsNotEmpty()
            && servers.Servers.Any(s => string.Equals(s.Code, pickedCode, StringComparison.OrdinalIgnoreCase));
        var effectivePickedCode = pickMatched ? pickedCode : null;

        // The extra slot in the capacity is for the leading Auto row.
        var rows = new List<FennenorServerRow>(servers.Servers.Count + 1)
        {
            new()
            {
                IsAuto = true,
                Title = ResUI.FennenorServerAuto,
                IsMonoTitle = true,
                SubLine = ResUI.FennenorServerAutoSub,
                SubIsBrand = true,
                FlagEmoji = "✨",
                IsSelected = effectivePickedCode is null,
                AutomationName = ResUI.FennenorServerAuto,
            },
        };

        foreach (var srv in servers.Servers)
        {
            // Servers without a code get no row at all.
            if (srv.Code.IsNullOrEmpty())
            {
                continue;
            }

            // A result of -1 means no saved profile matched. The row then has a null Profile, and
            // IsActive is computed against a null IndexId.
            var profileIdx = FennenorFreshnessService.TryFindProfileIndexForServerCode(srv.Code, servers, profileRemarks);
            var matchedProfile = profileIdx >= 0 ? profiles[profileIdx] : null;
            // Uses the cleaned city, and falls back to the cleaned country when the city cleans to
            // null.
            var subLine = DorbeTecHomeView.CleanGeoText(srv.City) ?? DorbeTecHomeView.CleanGeoText(srv.Country);
            rows.Add(new FennenorServerRow
            {
                Title = srv.Code,
                IsMonoTitle = true,
                IsRecommended = srv.IsRecommended,
                SubLine = subLine,
                FlagImage = ResolveFlagImage(srv.Code),
                Code = srv.Code,
                IsSelected = effectivePickedCode is not null && string.Equals(srv.Code, effectivePickedCode, StringComparison.OrdinalIgnoreCase),
                IsActive = FennenorSelectionTruth.IsRowActive(
                    matchedProfile?.IndexId,
                    activeIndexId),
                LoadRingBrush = trustTelemetry ? FennenorServerRow.BuildLoadRingBrush(srv.LoadPercent) : null,
                LoadGrooveBrush = trustTelemetry ? FennenorServerRow.BuildLoadGrooveBrush(srv.LoadPercent) : null,
                LoadTierBrush = trustTelemetry ? FennenorServerRow.BuildLoadTierBrush(srv.LoadPercent) : null,
                LoadText = trustTelemetry ? $"{Math.Clamp(srv.LoadPercent, 0, 100)}%" : null,
                IsFavorite = favorites.Contains(srv.Code, StringComparer.OrdinalIgnoreCase),
                CountryRank = CountryRank(srv.Code),
                Profile = matchedProfile,
                AutomationName = srv.Code,
            });
        }

        return rows;
    }

    /// <summary>Most-preferred country is rank 0; every country not in the order shares the last rank.</summary>
    private static int CountryRank(string? code)
    {
        // If KeyFor returns "LV", the rank is 2. A null key or a key not in CountryOrder gets rank
        // 4, which is CountryOrder.Length, so all of those sort together last.
        var key = FennenorCountryFlags.KeyFor(code);
        var index = key is null ? -1 : Array.IndexOf(CountryOrder, key);
        return index < 0 ? CountryOrder.Length : index;
    }

    private static List<FennenorServerRow> BuildFallbackRows(
        List<ServiceLib.Models.Dto.ProfileItemModel> profiles,
        string? activeIndexId)
    {
        // Fallback rows have no Auto row and no Code. A click on one therefore saves only the
        // profile's remarks.
        return [.. profiles.Select(p => new FennenorServerRow
        {
            Title = p.Remarks ?? string.Empty,
            SubLine = p.SubRemarks,
            IsSelected = p.IsActive,
            IsActive = FennenorSelectionTruth.IsRowActive(p.IndexId, activeIndexId),
            Profile = p,
            AutomationName = p.Remarks ?? string.Empty,
            FlagKey = FennenorCountryFlags.KeyFromRemark(p.Remarks),
        })];
    }

    private Avalonia.Media.IImage? ResolveFlagImage(string? code)
    {
        var key = FennenorCountryFlags.KeyFor(code);
        if (key is null)
        {
            return null;
        }

        // Returns null when the resource is missing or is not an IImage.
        return this.TryFindResource("Fennenor.Flag." + key, out var value) ? value as IImage : null;
    }

    private async Task ApplySelectionAsync(FennenorServerRow row)
    {
        var vm = _profilesVm;
        // Without the profiles view model, a click does nothing.
        if (vm is null)
        {
            return;
        }

        try
        {
            // The Auto row has no profile, so the runtime selection stays unchanged here.
            if (row.Profile is not null)
            {
                vm.SelectedProfile = row.Profile;
                await vm.SetDefaultServerSelectionOnly();
            }

            var statusBar = StatusBarViewModel.Instance;
            // Auto and coded rows save a code, where null means Auto. Rows without a code save
            // only the remark.
            if (row.IsAuto || row.Code.IsNotEmpty())
            {
                await statusBar.PersistFennenorServerCodeAsync(
                    row.IsAuto ? null : row.Code,
                    row.IsAuto ? null : row.Profile?.Remarks);
            }
            else
            {
                await statusBar.PersistFennenorServerSelectionAsync(row.Profile?.Remarks);
            }

            // Only real server codes go into the recents list; Auto does not.
            if (!row.IsAuto && row.Code.IsNotEmpty())
            {
                await statusBar.PushRecentServerAsync(row.Code!);
            }

            if (row.IsAuto || row.Code.IsNotEmpty())
            {
                FennenorUiJournal.Switch(row.IsAuto ? null : row.Code);
            }

            // Rebuilding refreshes IsSelected and IsActive for the new choice. If an earlier await
            // throws, the catch only logs the error and the rows stay as they were.
            RebuildRows();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorServersView ApplySelectionAsync", ex);
        }
    }

    /// <summary>
    /// Because this handler is async void, ApplySelectionAsync catches its own exceptions.
    /// </summary>
    private async void ServerRow_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not FennenorServerRow row)
        {
            return;
        }

        await ApplySelectionAsync(row);
    }

    private void GroupHeader_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not FennenorCountryGroup group)
        {
            return;
        }

        // Groups without a country key cannot collapse.
        if (string.IsNullOrEmpty(group.CountryKey))
        {
            return;
        }

        // Remove returns false when the country was not collapsed, so the country is added
        // instead. This toggles its collapsed state.
        if (!_collapsedCountries.Remove(group.CountryKey))
        {
            _collapsedCountries.Add(group.CountryKey);
        }

        RenderRows();
    }
}

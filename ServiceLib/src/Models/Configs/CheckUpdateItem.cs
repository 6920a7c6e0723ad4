/*
 * Update-check settings: a pre-release flag and an optional list of selected core type names.
 */
namespace ServiceLib.Models.Configs;

[Serializable]
public class CheckUpdateItem
{
    public bool CheckPreReleaseUpdate { get; set; }

    public List<string>? SelectedCoreTypes { get; set; }
}

/*
 * Three optional string settings, each null until assigned.
 */
namespace ServiceLib.Models.Configs;

[Serializable]
public class Fragment4RayItem
{
    public string? Packets { get; set; }

    public string? Length { get; set; }

    public string? Interval { get; set; }
}

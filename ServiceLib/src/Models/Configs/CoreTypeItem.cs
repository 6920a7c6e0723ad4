/*
 * Pairs one EConfigType value with one ECoreType value.
 */
namespace ServiceLib.Models.Configs;

[Serializable]
public class CoreTypeItem
{
    public EConfigType ConfigType { get; set; }

    public ECoreType CoreType { get; set; }
}

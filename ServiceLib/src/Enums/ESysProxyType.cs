namespace ServiceLib.Enums;

public enum ESysProxyType
{
    ForcedClear = 0,
    ForcedChange = 1,
    Unchanged = 2,
}

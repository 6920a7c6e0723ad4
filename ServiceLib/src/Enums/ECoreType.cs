namespace ServiceLib.Enums;

/// <summary>The proxy cores; the lower-cased names are the folder names under bin/.</summary>
public enum ECoreType
{
    Xray = 1,
    sing_box = 2,
}

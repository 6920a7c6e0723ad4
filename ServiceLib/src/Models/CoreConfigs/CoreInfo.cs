namespace ServiceLib.Models.CoreConfigs;

/// <summary>A core and the executable names it may ship under, in order of preference.</summary>
public class CoreInfo
{
    public ECoreType CoreType { get; set; }

    public List<string>? CoreExes { get; set; }
}

/// <summary>What a core config is built from: the profile to run.</summary>
public record CoreConfigContext(ProfileItem Node);

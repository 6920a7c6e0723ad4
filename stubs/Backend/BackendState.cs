namespace Stubs.Backend;

/// <summary>Everything the stand-in knows; each route reads and changes it under its own lock.</summary>
public sealed partial class BackendState
{
    public readonly object Gate = new();
}

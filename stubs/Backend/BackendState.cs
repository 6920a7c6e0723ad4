// Part of the plain backend stand-in (stubs/Backend): its shared state. Not the real backend.
namespace Stubs.Backend;

/// <summary>Everything the stand-in knows; each route reads and changes it under its own lock.</summary>
public sealed partial class BackendState
{
    public readonly object Gate = new();
}

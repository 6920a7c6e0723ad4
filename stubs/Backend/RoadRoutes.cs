namespace Stubs.Backend;

/// <summary>The roads' routes: ping, the signed note, the subscription.</summary>
public static class RoadRoutes
{
    public static void Map(WebApplication app, BackendState state)
    {
    }
}

namespace Stubs.Backend;

/// <summary>The account, billing, support and news routes.</summary>
public static class AccountRoutes
{
    public static void Map(WebApplication app, BackendState state)
    {
    }
}

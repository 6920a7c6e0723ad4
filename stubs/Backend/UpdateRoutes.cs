// Part of the plain backend stand-in (stubs/Backend): the update manifest's routes. Not the real backend.
namespace Stubs.Backend;

/// <summary>The signed update manifest, the package it names and a test's own call that spoils the package.</summary>
public static class UpdateRoutes
{
    public static void Map(WebApplication app, BackendState state)
    {
        app.MapGet("/m/pc.json", () => Results.Text(state.UpdateEnvelope(), "application/json"));

        app.MapGet("/m/{file}", (string file) => "/m/" + file == state.PackagePath
            ? Results.Bytes(state.ServedPackage(), "application/zip")
            : Results.NotFound());

        app.MapPost("/test/update/package-off-by-one", () =>
        {
            state.PackageOffByOne = true;
            return Results.Ok();
        });
    }
}

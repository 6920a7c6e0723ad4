// Part of the plain backend stand-in (stubs/Backend): the roads' routes. Not the real backend.
namespace Stubs.Backend;

/// <summary>The roads' routes: ping, the signed note, the subscription.</summary>
public static class RoadRoutes
{
    public static void Map(WebApplication app, BackendState state)
    {
        app.MapGet("/api/web/ping", () => Results.Json(new { svc = "fennenor", f = new[] { "rep1" } }));

        app.MapGet("/m/manifest.json", () => Results.Text(state.NoteEnvelope(), "application/json"));

        app.MapGet("/sub/{id}", (string id, HttpResponse response) =>
        {
            string body;
            lock (state.Gate)
            {
                if (!state.Subscriptions.TryGetValue(id, out var sub)) return Results.NotFound();
                response.Headers["Subscription-Userinfo"] = sub.Userinfo();
                body = new System.Text.Json.Nodes.JsonArray(sub.Configs.Select(c => c.DeepClone()).ToArray()).ToJsonString();
            }
            return Results.Text(body, "application/json");
        });
    }
}

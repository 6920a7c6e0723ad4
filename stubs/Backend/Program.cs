// A plain stand-in for the backend (account, billing, support, news, servers, subscription, note),
// which is not part of this project. It serves HTTPS on loopback with its own certificate
// and answers from the state it holds; payments stay unpaid unless a test's own call pays them.
using Stubs.Backend;

var builder = WebApplication.CreateBuilder(args);
// https://127.0.0.1:18443 unless --urls or ASPNETCORE_URLS names another address.
var urls = builder.Configuration["urls"] ?? BackendState.DefaultUrl;
builder.WebHost.UseUrls(urls);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = BackendState.LoadCertificate()));
var state = new BackendState { Port = new Uri(urls.Split(';')[0].Replace("*", "localhost")).Port };
if (int.TryParse(builder.Configuration["note_version"], out var noteVersion)) state.NoteVersion = noteVersion;
if (builder.Configuration["update_version"] is { Length: > 0 } updateVersion) state.UpdateVersion = updateVersion;
builder.Services.AddSingleton(state);
var app = builder.Build();

RoadRoutes.Map(app, state);
AccountRoutes.Map(app, state);
UpdateRoutes.Map(app, state);

app.Run();

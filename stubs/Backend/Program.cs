// A plain stand-in for the backend (account, billing, support, news, servers, subscription, note,
// updates), which is not part of this project. It serves HTTPS on loopback with its own certificate
// and answers from the state it holds; payments stay unpaid unless a test's own call pays them.
using Stubs.Backend;

var builder = WebApplication.CreateBuilder(args);
var state = new BackendState();
builder.Services.AddSingleton(state);
var app = builder.Build();

RoadRoutes.Map(app, state);
AccountRoutes.Map(app, state);

app.Run();

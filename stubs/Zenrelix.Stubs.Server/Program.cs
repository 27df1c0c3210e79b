// Stand-ins, on loopback, for the outside servers the app talks to: the LLM (ChatCompletions.cs), the model
// feed (ModelFeed.cs) and web search (WebSearch.cs). Usage: Zenrelix.Stubs.Server [port] (default 11434, the
// port of a local Ollama, so the "Ollama (locale)" provider reaches it with its default endpoint).
using Zenrelix.Stubs.Server;

var port = args.Select(a => int.TryParse(a, out var p) ? p : 0).FirstOrDefault(p => p > 0, 11434);
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
ChatCompletions.Map(app);
ModelFeed.Map(app);
WebSearch.Map(app);
app.Run();

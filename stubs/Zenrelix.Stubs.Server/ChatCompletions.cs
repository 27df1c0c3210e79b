// Stand-in for an OpenAI-compatible chat-completions server (the /v1 API of a local Ollama), reached by the
// app's "Ollama (locale)" provider through AiBaseUrl. It answers POST /v1/chat/completions, plain or streamed
// (SSE), and computes each reply from the request: while the tools it needs have not answered yet it calls
// the fitting offered tool (search_kb, search_web, list_manuals, write_document) with arguments taken from the
// user's message; then it answers from the tool results, citing them with their [n].
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenrelix.Stubs.Server;

public static partial class ChatCompletions
{
    private sealed record Msg(string Role, string Text, JsonArray? ToolCalls, string? ToolCallId);
    private sealed record Hit(string Number, string Title, string Where, string? Photo, string Text);

    public static void Map(WebApplication app) => app.MapPost("/v1/chat/completions", HandleAsync);

    private static async Task HandleAsync(HttpContext ctx)
    {
        // A body that is not JSON, or has no messages array, throws here and the request ends in a
        // server error, whereas OpenAI-compatible servers answer such input with a 400 error
        // object.
        var req = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
        var msgs = req["messages"]!.AsArray().Select(m => new Msg(
            (string)m!["role"]!, TextOf(m["content"]), m["tool_calls"] as JsonArray, (string?)m["tool_call_id"])).ToList();
        var tools = (req["tools"] as JsonArray ?? []).Select(t => t!["function"]!)
            .ToDictionary(f => (string)f["name"]!, f => f["parameters"] as JsonObject);
        var (text, call) = Reply(msgs, tools);
        // Any model name is accepted and echoed back, with a fixed name when absent; Ollama
        // answers a model it has not pulled with a not-found error.
        var model = (string?)req["model"] ?? "stand-in";
        var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Tokens are estimated as characters divided by four plus one (40 characters of messages
        // give 11 prompt tokens), not counted with the model's tokenizer as the real server counts
        // them.
        var usage = new JsonObject
        {
            ["prompt_tokens"] = msgs.Sum(m => m.Text.Length) / 4 + 1,
            ["completion_tokens"] = (text?.Length ?? call!.ToJsonString().Length) / 4 + 1,
        };
        usage["total_tokens"] = (int)usage["prompt_tokens"]! + (int)usage["completion_tokens"]!;
        // Only stop or tool_calls: max_tokens, temperature and the other sampling options are
        // never read, so a reply is never cut short with finish_reason length as it is on the real
        // API.
        var finish = call is null ? "stop" : "tool_calls";

        if (req["stream"]?.GetValue<bool>() != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
            if (call is not null) message["tool_calls"] = new JsonArray(call);
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage,
            });
            return;
        }

        ctx.Response.ContentType = "text/event-stream";
        async Task Send(JsonObject? delta, string? reason, JsonObject? use = null)
        {
            var chunk = new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                ["choices"] = delta is null ? new JsonArray()
                    : new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = reason }),
            };
            if (use is not null) chunk["usage"] = use;
            await ctx.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        if (call is not null)
        {
            call["index"] = 0;
            await Send(new JsonObject { ["role"] = "assistant", ["tool_calls"] = new JsonArray(call) }, null);
        }
        else
        {
            await Send(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
            // A few words per chunk, as a model streams tokens.
            foreach (Match piece in Regex.Matches(text!, @"(\S+\s*){1,4}|\s+"))
                await Send(new JsonObject { ["content"] = piece.Value }, null);
        }
        await Send(new JsonObject(), finish);
        // This usage-only chunk with empty choices goes out on every streamed reply; the OpenAI
        // API sends it only when stream_options.include_usage is true, and stream_options is never
        // read here.
        await Send(null, null, usage);
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// Text of a message content: a string, or the text parts of an array; a tool result that arrives
    /// JSON-encoded as a string is decoded.
    private static string TextOf(JsonNode? content)
    {
        var text = content switch
        {
            JsonValue v => (string?)v ?? "",
            JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
            _ => "",
        };
        if (text.StartsWith('"'))
            try { return JsonSerializer.Deserialize<string>(text) ?? text; } catch (JsonException) { }
        return text;
    }

    /// The next step: a tool call, or the answer once the tools it needs have answered.
    private static (string? Text, JsonObject? Call) Reply(List<Msg> msgs, Dictionary<string, JsonObject?> tools)
    {
        var system = string.Join("\n", msgs.Where(m => m.Role is "system" or "developer").Select(m => m.Text));
        var lastUser = msgs.FindLastIndex(m => m.Role == "user");
        var user = lastUser < 0 ? "" : msgs[lastUser].Text;
        var turn = msgs.Skip(lastUser + 1).ToList();
        // Tool results of this turn, by tool name.
        var names = turn.Where(m => m.ToolCalls is not null).SelectMany(m => m.ToolCalls!)
            .ToDictionary(c => (string)c!["id"]!, c => (string)c!["function"]!["name"]!);
        var results = turn.Where(m => m.Role == "tool" && m.ToolCallId is not null && names.ContainsKey(m.ToolCallId))
            .ToLookup(m => names[m.ToolCallId!], m => m.Text);
        var kb = Hits(results["search_kb"]);

        if (tools.Count == 0 && system.Contains("tags:") && user.Contains("Contenuto:"))
            return (Frontmatter(user), null);

        // A request for a note proposal (fenced ````markdown) is about the conversation before it.
        var proposal = user.Contains("````markdown");
        var asked = proposal ? msgs.FirstOrDefault(m => m.Role == "user")?.Text ?? "" : user;
        var topic = Topic(asked);
        // The tool to call follows this fixed plan; tool_choice in the request is never read, so
        // none, required or a named function is not honoured as the OpenAI API honours it.
        string[] plan = tools.ContainsKey("write_document") ? [ManualsAsked().IsMatch(user) ? "list_manuals" : "search_kb", "write_document"]
            : ManualsAsked().IsMatch(user) ? ["list_manuals"]
            : system.Contains("hai anche `search_web`") ? ["search_kb", "search_web"]
            : ["search_kb"];
        var next = plan.FirstOrDefault(t => tools.ContainsKey(t) && !results.Contains(t));
        if (next is not null)
        {
            var args = new JsonObject();
            var props = (tools[next]?["properties"] as JsonObject)?.Select(p => p.Key).ToList() ?? [];
            if (next == "write_document")
                foreach (var (k, v) in Document(system, user, topic, kb, results["list_manuals"]))
                    args[props.FirstOrDefault(p => p == k) ?? k] = v;
            else if (props.Count > 0)
                args[props[0]] = proposal || tools.ContainsKey("write_document") ? topic : user;
            return (null, new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12], ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = next, ["arguments"] = args.ToJsonString() },
            });
        }

        if (results.Contains("write_document"))
        {
            var doc = Document(system, user, topic, kb);
            return ((system.Contains("DOCUMENTO CORRENTE") ? $"Ho aggiunto la sezione «{Capitalize(topic)}» alla nota «{doc["title"]}»"
                    : $"Ho scritto la nota «{doc["title"]}» nel pannello a fianco") +
                    (kb is [var first, ..] ? $", partendo da «{first.Title}» della knowledge base." : "."), null);
        }
        if (results.Contains("list_manuals"))
            return ("Ecco i manuali presenti nella knowledge base:\n\n" + results["list_manuals"].First(), null);
        if (proposal || DocumentAsked().IsMatch(user))
        {
            // Note proposal or document written in the chat: the conversation's answers and the KB hits.
            var answers = msgs.Where(m => m.Role == "assistant" && m.Text.Length > 0).Select(m => Citation().Replace(m.Text, ""));
            var doc = Document("", asked, topic, kb, proposal ? answers : []);
            var block = $"````markdown\n---\ntitle: {doc["title"]}\narea: {doc["area"]}\ntipo: {doc["tipo"]}\n---\n{doc["body"]}\n````";
            return (proposal ? block : block + "\n\nPuoi salvarlo nella knowledge base col pulsante \"Salva nella KB\".", null);
        }
        if (!results.Contains("search_kb") && !results.Contains("search_web"))
            return ($"Nessuna fonte consultata per «{topic}»: non ho strumenti di ricerca in questa conversazione.", null);

        var sb = new StringBuilder();
        if (kb.Count == 0) sb.Append($"Non ho trovato nulla di pertinente nella knowledge base su «{topic}».\n");
        else sb.Append("Ecco cosa riporta la knowledge base:\n\n");
        var photo = false;
        foreach (var h in kb.Take(3))
        {
            sb.Append($"- **{h.Title}**{h.Where}: {Sentences(h.Text)} [{h.Number}]\n");
            if (h.Photo is not null && !photo) { sb.Append($"\n![[{h.Photo}]]\n\n"); photo = true; }
        }
        foreach (var web in results["search_web"])
        {
            var hits = Hits([web]);
            if (hits.Count == 0) { sb.Append('\n').Append(web.Trim()).Append('\n'); continue; }
            sb.Append("\nDal web:\n\n");
            foreach (var h in hits.Take(3)) sb.Append($"- **{h.Title}**: {Sentences(h.Text)} [{h.Number}]\n");
        }
        return (sb.ToString().TrimEnd(), null);
    }

    /// Hits of a search_kb / search_web result: "[n] Title (pag. p)|› heading|(url)", an optional
    /// "Foto allegata: path" line, then the text up to the blank line.
    private static List<Hit> Hits(IEnumerable<string> results) =>
        results.SelectMany(r => HitRegex().Matches(r.Replace("\r\n", "\n"))).Select(m => new Hit(
            m.Groups["n"].Value, m.Groups["title"].Value.Trim(), m.Groups["where"].Value,
            m.Groups["photo"].Success ? m.Groups["photo"].Value.Trim() : null, m.Groups["text"].Value.Trim())).ToList();

    /// Title, area, tipo and body of a note written for the request: the current draft (if any) with a new
    /// section, else a new note on the topic; its content comes from the KB hits and the conversation.
    private static Dictionary<string, string> Document(string system, string user, string topic, List<Hit> hits,
        IEnumerable<string>? answers = null)
    {
        var current = system.Contains("DOCUMENTO CORRENTE");
        var doc = current ? system[system.IndexOf("DOCUMENTO CORRENTE")..] : "";
        string Field(string key) => Regex.Match(doc, $@"^{key}: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var title = current && Field("title").Length > 0 ? Field("title") : Capitalize(topic);
        var area = current && Field("area").Length > 0 ? Field("area")
            : Regex.Match(user, @"\barea\s+[«""]?([\p{L}\-]+)", RegexOptions.IgnoreCase) is { Success: true } a ? a.Groups[1].Value : "generale";
        var tipo = current && Field("tipo").Length > 0 ? Field("tipo")
            : Regex.Match(user, @"\b(procedura|scheda|manuale|riferimento)\b", RegexOptions.IgnoreCase) is { Success: true } t ? t.Value.ToLowerInvariant() : "nota";
        var body = new StringBuilder();
        if (current) body.Append(doc[(doc.IndexOf("\n---\n") + 5)..].TrimEnd())
            .Append("\n\n## ").Append(Capitalize(topic)).Append("\n\n");
        else body.Append("# ").Append(title).Append("\n\n");
        foreach (var answer in answers ?? []) body.Append(answer.Trim()).Append("\n\n");
        if (hits.Count == 0 && answers?.Any() != true) body.Append(Capitalize(user.Trim())).Append("\n\n");
        foreach (var h in hits.Take(3))
            body.Append("- ").Append(Sentences(h.Text)).Append(" (vedi «").Append(h.Title).Append("»)\n");
        return new() { ["title"] = title, ["area"] = area, ["tipo"] = tipo, ["body"] = body.ToString().TrimEnd() + "\n" };
    }

    /// Metadata lines (title/area/tipo/tags) for the frontmatter enricher, from the note it is sent.
    private static string Frontmatter(string user)
    {
        var content = user[(user.IndexOf("Contenuto:") + 10)..];
        var path = Regex.Match(user, @"^Percorso: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var heading = Regex.Match(content, @"^#+\s+(.+)$", RegexOptions.Multiline);
        var title = heading.Success ? heading.Groups[1].Value.Trim()
            : Capitalize(Path.GetFileNameWithoutExtension(path).Replace('-', ' ').Replace('_', ' '));
        var area = Regex.Match(user, @"^Area suggerita dalla cartella: (?!\(radice\))(.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var tipo = Regex.IsMatch(content, @"^\s*\d+[.)]\s", RegexOptions.Multiline) ? "procedura" : "nota";
        var tags = Regex.Matches(content.ToLowerInvariant(), @"\p{L}{6,}").GroupBy(m => m.Value)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(3).Select(g => g.Key);
        return $"title: {title}\n" + (area.Length > 0 ? $"area: {area}\n" : "") + $"tipo: {tipo}\ntags: {string.Join(", ", tags)}";
    }

    /// The subject of a request: the message without its leading command ("scrivi una nota sulla ...").
    private static string Topic(string text)
    {
        var t = CommandRegex().Replace(text.Trim().Split('\n')[0], "").Trim().TrimEnd('?', '.', '!');
        return t.Length > 80 ? t[..80].TrimEnd() : t;
    }

    /// Up to two sentences of a text, on one line, at most 300 characters.
    private static string Sentences(string text)
    {
        var flat = Regex.Replace(text, @"\s+", " ").Trim();
        var m = Regex.Match(flat, @"^(.+?[.!?])(\s.+?[.!?])?(\s|$)");
        var s = m.Success ? m.Value.Trim() : flat;
        return s.Length > 300 ? s[..300].TrimEnd() + "…" : s;
    }

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    [GeneratedRegex(@"^\[(?<n>\d+)\] (?<title>.+?)(?<where> \(pag\. \d+\)| › .+| \(\S+\))?\n(?:Foto allegata: (?<photo>.+)\n)?(?<text>(?:.+\n?)*)", RegexOptions.Multiline)]
    private static partial Regex HitRegex();
    [GeneratedRegex(@"^(?:(?:per favore|puoi|potresti|mi|ci)\s+)*(?:crea|creare|scrivi|scrivere|redigi|redigere|prepara|preparare|genera|aggiungi|fai|fare)\w*\s+(?:(?:una|un|uno|la|il|lo|le|i|nuova|nuovo|breve)\s+)*(?:(?:nota|documento|procedura|scheda|sezione|guida|pagina)\s+)?(?:(?:su|sul|sulla|sullo|sui|sugli|sulle|per|di|del|della|dello|dei|delle|riguardo|circa|che descriva|che spieghi|con)\s+)?(?:l'|un')?", RegexOptions.IgnoreCase)]
    private static partial Regex CommandRegex();
    [GeneratedRegex(@"\b(crea|scrivi|redigi|prepara)\w*\b.*\b(documento|nota|procedura|scheda)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DocumentAsked();
    [GeneratedRegex(@"\b(quali|elenc\w*|lista|esiste|ci sono)\b.*\bmanual[ei]\b", RegexOptions.IgnoreCase)]
    private static partial Regex ManualsAsked();
    [GeneratedRegex(@"\s*\[\d+\]")]
    private static partial Regex Citation();
}

// Replaces the game's web site: a small service on 127.0.0.1 that answers the routes the game calls.
// Updates come from the --updates folder; reports, test answers and the game list are kept in the --data folder.
// Usage: dotnet run --project stubs/Site -- --port N --updates DIR --data DIR
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = 5123;
string updates = "updates", data = "site-data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
        case "--updates": updates = args[i + 1]; break;
        case "--data": data = args[i + 1]; break;
        default: Console.Error.WriteLine("usage: --port N --updates DIR --data DIR"); return 2;
    }
}
updates = Path.GetFullPath(updates);
data = Path.GetFullPath(data);
Directory.CreateDirectory(data);

var builder = WebApplication.CreateBuilder(new string[0]);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Logging.ClearProviders();
var app = builder.Build();
var store = new Store(data);

// Updates: the version file and the downloads it names, served from the updates folder.
app.MapGet("/version.json", () => Store.FromFolder(updates, "version.json"));
app.MapGet("/{file}", (string file) => Store.FromFolder(updates, file));

// Problem reports: each kept as one file. 400 for a body that is no JSON object, 413 for one too big.
app.MapPost("/api/report", async (HttpRequest req) =>
{
    var (json, status) = await Store.ReadObject(req, Store.ReportLimit);
    if (json == null) return Results.Json(new { ok = false, error = status == 413 ? "too big" : "not a report" }, statusCode: status);
    string id = store.Keep("reports", json);
    return Results.Json(new { ok = true, id });
});

// Performance reports: kept like problem reports.
app.MapPost("/api/report/perf", async (HttpRequest req) =>
{
    var (json, status) = await Store.ReadObject(req, Store.ReportLimit);
    if (json == null) return Results.Json(new { ok = false, error = status == 413 ? "too big" : "not a report" }, statusCode: status);
    string id = store.Keep("perf", json);
    return Results.Json(new { ok = true, id });
});

// Test answers: per version; one answer per install and item, a new one replacing it.
app.MapGet("/api/report/tests", (string version, string me) =>
    Results.Json(new { ok = true, answers = store.Answers(version ?? "", me ?? "") }));
app.MapPost("/api/report/tests", async (HttpRequest req) =>
{
    var (json, status) = await Store.ReadObject(req, 64 * 1024);
    if (json == null) return Results.Json(new { ok = false, error = "not an answer" }, statusCode: status);
    string why = store.Answer(json);
    return why == null ? Results.Json(new { ok = true }) : Results.Json(new { ok = false, error = why }, statusCode: 400);
});

// Playtester codes: none is valid here, so every code is unknown.
app.MapPost("/api/report/playtester", async (HttpRequest req) =>
{
    var (json, status) = await Store.ReadObject(req, 4096);
    if (json == null) return Results.Json(new { ok = false, reason = "bad-request" }, statusCode: status);
    return Results.Json(new { ok = true, playtester = false, reason = "unknown", name = "" });
});

// Game servers: the games asked for, kept in the data folder (see Store.Games).
app.MapGet("/api/servers", () => Results.Json(store.List()));
app.MapPost("/api/servers/create", async (HttpRequest req) =>
{
    var (json, status) = await Store.ReadObject(req, 4096);
    if (json == null) return Results.Json(new { ok = false, error = "bad-request", message = "" }, statusCode: status);
    var (answer, code) = store.Create(json);
    return Results.Json(answer, statusCode: code);
});

// The plain server list, as kept in the data folder's servers.json.
app.MapGet("/servers.json", () =>
{
    string path = Path.Combine(data, "servers.json");
    return File.Exists(path) ? Results.File(path, "application/json") : Results.Json(new { servers = new object[0] });
});

// Said once it listens, so whoever started it may send at once.
app.Start();
Console.WriteLine($"Site on http://127.0.0.1:{port}/ (updates {updates}, data {data})");
app.WaitForShutdown();
return 0;

/// <summary>What the site keeps, in files under its data folder.</summary>
class Store
{
    public const int ReportLimit = 16 * 1024 * 1024;
    const int Slots = 2, FirstPort = 7777;
    /// <summary>A game whose server has not reported within this long is given up.</summary>
    static readonly TimeSpan StartLimit = TimeSpan.FromMinutes(2), StatusStale = TimeSpan.FromSeconds(30);
    readonly string data;
    readonly object gate = new object();

    public Store(string data) { this.data = data; }

    public static IResult FromFolder(string folder, string file)
    {
        if (file.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || file.Contains("..")) return Results.NotFound();
        string path = Path.Combine(folder, file);
        if (!File.Exists(path)) return Results.NotFound();
        return Results.File(path, file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream");
    }

    /// <summary>The body as a JSON object, or null with 400 (not one) or 413 (over the limit).</summary>
    public static async Task<(JsonObject, int)> ReadObject(HttpRequest req, int limit)
    {
        if (req.ContentLength > limit) return (null, 413);
        var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        while ((n = await req.Body.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, n);
            if (buffer.Length > limit) return (null, 413);
        }
        JsonObject json;
        try { json = JsonNode.Parse(buffer.ToArray()) as JsonObject; }
        catch (JsonException) { json = null; }
        return json != null ? (json, 200) : (null, 400);
    }

    /// <summary>Writes a report to its folder under a name made of the time it came and a random part.</summary>
    public string Keep(string folder, JsonObject json)
    {
        string id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8];
        string dir = Path.Combine(data, folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, id + ".json"), json.ToJsonString());
        Console.WriteLine($"{folder}: kept {id}");
        return id;
    }

    static string Text(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out JsonNode v) && v is JsonValue j && j.TryGetValue(out string s) ? s : null;

    // --- Test answers: data/tests.json maps each version to its answers. ---

    JsonObject LoadTests()
    {
        string path = Path.Combine(data, "tests.json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
    }

    public List<object> Answers(string version, string me)
    {
        lock (gate)
        {
            var list = new List<object>();
            if (LoadTests()[version] is JsonArray answers)
                foreach (var a in answers.OfType<JsonObject>())
                    list.Add(new { item = Text(a, "item"), verdict = Text(a, "verdict"), note = Text(a, "note"), name = Text(a, "name"),
                        at = Text(a, "at"), mine = me.Length > 0 && Text(a, "clientId") == me });
            return list;
        }
    }

    /// <summary>Keeps an answer; the reason it is refused, or null.</summary>
    public string Answer(JsonObject json)
    {
        string version = Text(json, "version"), item = Text(json, "item"), verdict = Text(json, "verdict");
        string note = Text(json, "note") ?? "", name = (Text(json, "name") ?? "").Trim(), client = Text(json, "clientId") ?? "";
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(item)) return "version and item are needed";
        if (verdict != "worked" && verdict != "kinda" && verdict != "broken") return "unknown verdict";
        if (note.Length > 1000 || name.Length > 60) return "too long";
        lock (gate)
        {
            JsonObject all = LoadTests();
            if (all[version] is not JsonArray answers) all[version] = answers = new JsonArray();
            // An install's earlier answer on the same item is replaced, not doubled.
            if (client.Length > 0)
                foreach (var old in answers.OfType<JsonObject>().Where(a => Text(a, "item") == item && Text(a, "clientId") == client).ToList())
                    answers.Remove(old);
            answers.Add(new JsonObject
            {
                ["item"] = item, ["verdict"] = verdict, ["note"] = note, ["name"] = name, ["clientId"] = client,
                ["at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            });
            File.WriteAllText(Path.Combine(data, "tests.json"), all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        return null;
    }

    // --- Games: data/games.json lists the games asked for. Nothing here starts a game server: one started for a
    // game with `-server -port PORT -joinCode PASSWORD -statusFile DATA/games/ID.status` reports through that file,
    // which makes the game "lobby" or "game" with its player count. A game not heard from in time is dropped. ---

    class Game
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string password { get; set; } = "";
        public string version { get; set; } = "";
        public int port { get; set; }
        public DateTime made { get; set; }
    }

    string GamesPath => Path.Combine(data, "games.json");

    List<Game> LoadGames()
    {
        var games = File.Exists(GamesPath) ? JsonSerializer.Deserialize<List<Game>>(File.ReadAllText(GamesPath)) ?? new List<Game>() : new List<Game>();
        // A game whose server never came up, or stopped reporting, is gone.
        int before = games.Count;
        games.RemoveAll(g => Status(g) == null && DateTime.UtcNow - LastHeard(g) > StartLimit);
        if (games.Count != before) SaveGames(games);
        return games;
    }

    void SaveGames(List<Game> games) => File.WriteAllText(GamesPath, JsonSerializer.Serialize(games));

    string StatusPath(Game g) => Path.Combine(data, "games", g.id + ".status");

    DateTime LastHeard(Game g)
    {
        var at = File.Exists(StatusPath(g)) ? File.GetLastWriteTimeUtc(StatusPath(g)) : DateTime.MinValue;
        return at > g.made ? at : g.made;
    }

    /// <summary>The server's latest status line while it is fresh: "... players N  in the lobby|game going  version V".</summary>
    string Status(Game g)
    {
        string path = StatusPath(g);
        if (!File.Exists(path) || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > StatusStale) return null;
        try { return File.ReadAllText(path); } catch (IOException) { return null; }
    }

    object Entry(Game g)
    {
        string status = Status(g);
        int players = 0;
        if (status != null)
        {
            var words = status.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int at = Array.IndexOf(words, "players");
            if (at >= 0 && at + 1 < words.Length) int.TryParse(words[at + 1], out players);
        }
        string state = status == null ? "starting" : status.Contains("game going") ? "game" : "lobby";
        return new { id = g.id, name = g.name, players, maxPlayers = 4, locked = g.password.Length > 0, state, version = g.version,
            port = g.port, ageSeconds = (int)(DateTime.UtcNow - g.made).TotalSeconds };
    }

    public object List()
    {
        lock (gate)
        {
            var games = LoadGames();
            return new { ok = true, free = Math.Max(0, Slots - games.Count), max = Slots, host = "127.0.0.1",
                games = games.Select(Entry).ToList(), version = "", error = "", message = "" };
        }
    }

    public (object, int) Create(JsonObject json)
    {
        string name = Clean(Text(json, "name")), password = (Text(json, "password") ?? "").Trim(), version = Text(json, "version") ?? "";
        if (name.Length == 0) return (Refusal("name", "Give the game a name."), 400);
        if (password.Length > 32 || password.Contains('"')) return (Refusal("password", "The password can be up to 32 letters, without quotes."), 400);
        lock (gate)
        {
            var games = LoadGames();
            if (games.Count >= Slots) return (Refusal("full", ""), 409);
            int port = FirstPort;
            while (games.Any(g => g.port == port)) port++;
            var game = new Game { id = Guid.NewGuid().ToString("N")[..12], name = name, password = password, version = version, port = port, made = DateTime.UtcNow };
            games.Add(game);
            Directory.CreateDirectory(Path.Combine(data, "games"));
            SaveGames(games);
            Console.WriteLine($"games: \"{name}\" asked for; its server is started with -server -port {port}"
                + (password.Length > 0 ? " -joinCode <password>" : "") + $" -statusFile {StatusPath(game)}");
            return (new { ok = true, game = Entry(game), error = "", message = "", version = "", host = "127.0.0.1" }, 200);
        }
    }

    static object Refusal(string error, string message) => new { ok = false, error, message, version = "", host = "127.0.0.1" };

    /// <summary>The game's own cleaning of a name: no control characters, single spaces, at most 24 characters.</summary>
    static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder();
        bool gap = false;
        foreach (char c in name)
        {
            if (char.IsControl(c)) continue;
            if (char.IsWhiteSpace(c)) { gap = sb.Length > 0; continue; }
            if (gap) { sb.Append(' '); gap = false; }
            sb.Append(c);
        }
        string s = sb.ToString();
        return s.Length <= 24 ? s : s[..24].TrimEnd();
    }
}

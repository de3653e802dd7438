// Stand-in for the key-authenticated mapping API server that WelmeVikClient calls, which can't be
// had here. It serves only the endpoints the client reads, computed from the request and from
// data.json (keys, map configuration, locations, layers and places), read once at start.
// Start it with: dotnet run --project stubs --urls http://127.0.0.1:5080
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonSerializer.Deserialize<StubData>(
    File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "data.json")), JsonSerializerOptions.Web)!;
var keys = data.Keys.ToDictionary(k => k.Key, StringComparer.Ordinal);
var used = new Dictionary<string, (DateOnly Day, int Count)>();

// Every request needs a known key, and each key counts its requests per UTC day.
app.Use(async (context, next) =>
{
    var given = context.Request.Headers["X-WelmeVik-Key"].ToString();
    if (!keys.TryGetValue(given, out var key))
    {
        await Results.Problem($"The API key '{given}' is missing or unknown.", statusCode: 401, title: "Unauthorized").ExecuteAsync(context);
        return;
    }
    var now = DateTime.UtcNow;
    var today = DateOnly.FromDateTime(now);
    int count;
    bool allowed;
    lock (used)
    {
        count = used.TryGetValue(key.Key, out var u) && u.Day == today ? u.Count : 0;
        allowed = count < key.DailyLimit;
        if (allowed) used[key.Key] = (today, ++count);
    }
    context.Response.Headers["X-RateLimit-Limit"] = key.DailyLimit.ToString(CultureInfo.InvariantCulture);
    var remaining = key.DailyLimit - count;
    context.Response.Headers["X-RateLimit-Remaining"] = remaining.ToString(CultureInfo.InvariantCulture);
    if (!allowed)
    {
        var wait = Math.Ceiling((now.Date.AddDays(1) - now).TotalSeconds);
        context.Response.Headers.RetryAfter = wait.ToString(CultureInfo.InvariantCulture);
        await Results.Problem($"The daily limit of {key.DailyLimit} requests is used up; it resets at UTC midnight.", statusCode: 429, title: "Too Many Requests").ExecuteAsync(context);
        return;
    }
    context.Items["key"] = key;
    context.Items["remaining"] = remaining;
    await next(context);
});

app.MapGet("/api/map/access", (HttpContext context) =>
{
    var key = (ApiKey)context.Items["key"]!;
    return Results.Json(new { map = key.Map, navigation = key.Navigation, dailyLimit = key.DailyLimit, remaining = (int)context.Items["remaining"]! });
});
app.MapGet("/api/map/config", () => Results.Json(data.Config));
app.MapGet("/api/map/locations", () => Results.Json(data.Locations));
app.MapGet("/api/map/layers", () => Results.Json(data.Layers));

app.MapGet("/api/map/search", (HttpContext context, string? q) =>
{
    if (!((ApiKey)context.Items["key"]!).Navigation) return NotNavigation();
    var text = q?.Trim() ?? "";
    if (text.Length is < 3 or > 200) return Results.Problem("Search text must be 3 to 200 characters after trimming.", statusCode: 400, title: "Bad Request");
    var features = data.Places.Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(p => new
    {
        type = "Feature",
        geometry = new { type = "Point", coordinates = p.Coordinates },
        properties = new { name = p.Name, kind = p.Kind },
    });
    return Results.Json(new { type = "FeatureCollection", features });
});

app.MapGet("/api/map/route", (HttpContext context, string? start, string? end) =>
{
    if (!((ApiKey)context.Items["key"]!).Navigation) return NotNavigation();
    if (ParsePoint(start) is not { } from || ParsePoint(end) is not { } to)
        return Results.Problem("Give start and end as lon,lat within -180..180 and -90..90.", statusCode: 400, title: "Bad Request");
    // A plain stand-in for a routing engine: the route is the straight line from start to end, its
    // distance the great-circle distance and its duration that distance at a fixed 50 km/h.
    var (fromLat, toLat) = (from[1] * Math.PI / 180, to[1] * Math.PI / 180);
    var (dLat, dLon) = (toLat - fromLat, (to[0] - from[0]) * Math.PI / 180);
    var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(fromLat) * Math.Cos(toLat) * Math.Pow(Math.Sin(dLon / 2), 2);
    var distance = Math.Round(2 * 6371008.8 * Math.Asin(Math.Sqrt(h)), 1);
    var duration = Math.Round(distance / (50 / 3.6), 1);
    object Line(double[] a, double[] b) => new { type = "LineString", coordinates = new[] { a, b } };
    var steps = new[]
    {
        new { name = "Start", distance, duration, maneuver = new { type = "depart", location = from }, geometry = Line(from, to) },
        new { name = "Destination", distance = 0.0, duration = 0.0, maneuver = new { type = "arrive", location = to }, geometry = Line(to, to) },
    };
    return Results.Json(new
    {
        code = "Ok",
        waypoints = new[] { new { name = "Start", location = from }, new { name = "Destination", location = to } },
        routes = new[] { new { distance, duration, geometry = Line(from, to), legs = new[] { new { distance, duration, steps } } } },
    });
});

app.Run();

static IResult NotNavigation()
    => Results.Problem("This API key is not entitled to navigation products.", statusCode: 403, title: "Forbidden");

static double[]? ParsePoint(string? text)
{
    var parts = text?.Split(',') ?? [];
    return parts.Length == 2
        && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) && lon is >= -180 and <= 180
        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) && lat is >= -90 and <= 90
        ? [lon, lat] : null;
}

record ApiKey(string Key, bool Map, bool Navigation, int DailyLimit);
record Place(string Name, string Kind, double[] Coordinates);
record StubData(ApiKey[] Keys, JsonObject Config, JsonArray Locations, JsonArray Layers, Place[] Places);

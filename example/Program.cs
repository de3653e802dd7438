// Runs the library's jobs against a mapping API, such as the stand-in server in stubs/:
// dotnet run --project example -- <base-url> <api-key> [<search text> <start lon,lat> <end lon,lat>]
using System.Globalization;
using WelmeVik;

// Two arguments only read access, configuration, locations and layers; five also search and route.
// Any other count prints the usage line and exits with 2.
if (args.Length is not (2 or 5))
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <base-url> <api-key> [<search text> <start lon,lat> <end lon,lat>]");
    return 2;
}
try
{
    // Navigation is on only when the search and route arguments are given; without it the
    // navigation methods throw InvalidOperationException.
    using var client = new WelmeVikClient(new WelmeVikClientOptions { BaseAddress = new Uri(args[0]), ApiKey = args[1], EnableNavigation = args.Length == 5 });

    var access = await client.GetAccessAsync();
    Console.WriteLine($"Access: map={access.Data.Map} navigation={access.Data.Navigation} dailyLimit={access.Data.DailyLimit} remaining={access.Data.Remaining}{Counters(access)}");
    var config = await client.GetMapConfigurationAsync();
    // When AdditionalProperties is null an empty list prints; GetRawText shows each value as JSON,
    // so strings keep their quotes.
    var extra = config.Data.AdditionalProperties?.Select(p => $"{p.Key}={p.Value.GetRawText()}") ?? [];
    Console.WriteLine($"Configuration: url={config.Data.Url} attribution={config.Data.Attribution} extra: {string.Join(", ", extra)}{Counters(config)}");
    var locations = await client.GetLocationsAsync();
    Console.WriteLine($"Locations:{Counters(locations)}");
    foreach (var location in locations.Data) Console.WriteLine($"  {location.Title} [{string.Join(", ", location.Coordinates)}]");
    var layers = await client.GetLayersAsync();
    Console.WriteLine($"Layers:{Counters(layers)}");
    foreach (var layer in layers.Data) Console.WriteLine($"  {layer.Name}: {layer.GeoJson.GetProperty("type")}");
    if (args.Length == 5)
    {
        var places = await client.SearchAsync(args[2]);
        Console.WriteLine($"Places matching \"{args[2]}\":{Counters(places)}");
        foreach (var place in places.Data.Features) Console.WriteLine($"  {place.Properties["name"]} [{string.Join(", ", place.Geometry.Coordinates)}]");
        var route = await client.GetDrivingRouteAsync(Point(args[3]), Point(args[4]));
        Console.WriteLine($"Route ({route.Data.Code}):{Counters(route)}");
        foreach (var drive in route.Data.Routes)
        {
            Console.WriteLine($"  {drive.Distance} m, {drive.Duration} s");
            foreach (var step in drive.Legs.SelectMany(leg => leg.Steps))
                Console.WriteLine($"    {step.Maneuver.GetProperty("type")} {step.Name}: {step.Distance} m, {step.Duration} s");
        }
    }
    return 0;
}
catch (WelmeVikApiException e)
{
    Console.Error.WriteLine($"API error {(int?)e.StatusCode}: {e.Message} (retry after: {e.RetryAfter?.ToString() ?? "none"}) [limit {e.DailyLimit}, remaining {e.Remaining}]");
    return 1;
}
catch (Exception e) when (e is ArgumentException or InvalidOperationException)
{
    Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}

// Either counter may be null when its header is missing or unreadable, and then prints as nothing.
static string Counters<T>(WelmeVikResponse<T> response) => $" [limit {response.DailyLimit}, remaining {response.Remaining}]";

// Parses with the invariant culture, so "13.4,52.52" gives longitude 13.4 and latitude 52.52 on
// any machine.
static GeoPoint Point(string text)
{
    var parts = text.Split(',');
    return new GeoPoint(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
}

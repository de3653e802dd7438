/*
 * Wraps key-authenticated GET calls to a mapping API. WelmeVikClient validates its options once.
 * Each public method then builds a relative path and passes it to the shared GetAsync. GetAsync
 * adds the key header, sends the request and reads the rate-limit headers, then either
 * deserializes the body into the types declared here or throws a WelmeVikApiException with the key
 * redacted from the message. Navigation methods first pass RequireNavigation, and every call
 * checks the disposed flag that Dispose sets. GeoPoint validates coordinates when it is built, and
 * its invariant six-decimal text is used both in route queries and to compare route endpoints.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelmeVik;

/// <summary>Client configuration. Never log the API key or the absolute request URI.</summary>
public sealed class WelmeVikClientOptions
{
    /// <summary>Absolute HTTPS base URL. HTTP is accepted only for loopback diagnostics.</summary>
    public required Uri BaseAddress { get; init; }
    /// <summary>Server-side API key. Browser code must use a private backend relay.</summary>
    public required string ApiKey { get; init; }
    /// <summary>Whether this integration explicitly requests Navigation products.</summary>
    public bool EnableNavigation { get; init; }
    /// <summary>Per-request timeout; defaults to 30 seconds and stays within HttpClient limits.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>WGS84 coordinates in longitude-latitude order using ordinary decimal degrees.</summary>
public readonly record struct GeoPoint
{
    /// <summary>Creates a finite point within standard Web Mercator longitude and latitude ranges.</summary>
    public GeoPoint(double longitude, double latitude)
    {
        // NaN and infinities fail IsFinite, so they are rejected along with values outside
        // -180..180. Both bounds are inclusive.
        if (!double.IsFinite(longitude) || longitude < -180 || longitude > 180)
            throw new ArgumentOutOfRangeException(nameof(longitude), "Longitude must be between -180 and 180.");
        // The bound is the Web Mercator limit, so a value such as 89.9 throws here even though it
        // is a valid WGS84 latitude.
        if (!double.IsFinite(latitude) || latitude < -85.05112878 || latitude > 85.05112878)
            throw new ArgumentOutOfRangeException(nameof(latitude), "Latitude must be within Web Mercator bounds.");
        Longitude = longitude;
        Latitude = latitude;
    }

    public double Longitude { get; }
    public double Latitude { get; }
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot under any thread culture, so the comma
    /// only separates the two values: (13.4, 52.52) becomes "13.400000,52.520000". Rounding to six
    /// decimals gives points closer than about a millionth of a degree the same text.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"{Longitude:F6},{Latitude:F6}");
}


/// <summary>HTTP metadata and parsed data; no DTO shape is assumed.</summary>
public sealed record WelmeVikResponse<T>(T Data, int? DailyLimit, int? Remaining);

/// <summary>Entitlements and exact counters from the key-authenticated Map-access endpoint.</summary>
public sealed class MapAccess
{
    /// <summary>
    /// These flags report the key's entitlements. They are separate from the client's
    /// EnableNavigation option, which alone gates the navigation methods.
    /// </summary>
    public bool Map { get; init; }
    public bool Navigation { get; init; }
    /// <summary>
    /// Read from the response body, unlike the nullable header counters on WelmeVikResponse, which
    /// may be absent.
    /// </summary>
    public int DailyLimit { get; init; }
    public int Remaining { get; init; }
}

/// <summary>Attribution and provider configuration from the Map-configuration endpoint.</summary>
public sealed class MapConfiguration
{
    public string? AttributionUrl { get; init; }
    public int MaxZoom { get; init; }
    /// <summary>
    /// Stays empty when the body has no url property. Property names match case-insensitively
    /// through the Web serializer defaults.
    /// </summary>
    public string Url { get; init; } = "";
    public string? Attribution { get; init; } = "";
    public string? Colorize { get; init; }
    /// <summary>Additional provider-owned configuration fields; each JSON value is preserved as parsed.</summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; init; }
}
/// <summary>Named map point exactly as returned by the API.</summary>
public sealed class MapLocation
{
    public Guid Id { get; init; }
    public string Title { get; init; } = "";
    /// <summary>
    /// Kept as the raw array, with no length or range check, unlike GeoPoint.
    /// </summary>
    public double[] Coordinates { get; init; } = [];
}
/// <summary>Saved map-layer metadata and GeoJSON object.</summary>
public sealed class MapLayer
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Holds the GeoJSON unparsed. If the property is missing, the element stays default with
    /// ValueKind Undefined.
    /// </summary>
    public JsonElement GeoJson { get; init; }
}
/// <summary>GeoJSON FeatureCollection returned by map search.</summary>
public sealed class PlaceSearchResult
{
    public string Type { get; init; } = "FeatureCollection";
    public IReadOnlyList<PlaceFeature> Features { get; init; } = [];
}
/// <summary>Place feature whose provider-reported properties are preserved as parsed JSON.</summary>
public sealed class PlaceFeature
{
    public string Type { get; init; } = "Feature";
    /// <summary>
    /// default! only silences the nullable warning, so a feature without a geometry property
    /// deserializes with Geometry null.
    /// </summary>
    public PointGeometry Geometry { get; init; } = default!;
    public Dictionary<string, JsonElement> Properties { get; init; } = [];
}
/// <summary>GeoJSON point geometry; coordinate order remains longitude, latitude.</summary>
public sealed class PointGeometry
{
    public string Type { get; init; } = "Point";
    /// <summary>
    /// Longitude comes first in each pair, matching GeoPoint.
    /// </summary>
    public double[] Coordinates { get; init; } = [];
}
/// <summary>Provider driving-route response.</summary>
public sealed class DrivingRouteResult
{
    /// <summary>Waypoint annotations are provider-reported and remain as parsed JSON.</summary>
    public JsonElement Waypoints { get; init; }
    /// <summary>
    /// Holds the provider status string as sent. GetAsync checks only the HTTP status, so nothing
    /// here inspects this value.
    /// </summary>
    public string Code { get; init; } = "";
    public IReadOnlyList<DrivingRoute> Routes { get; init; } = [];
}
/// <summary>Driving route alternative; distance is meters and duration is seconds.</summary>
public sealed class DrivingRoute
{
    public double Distance { get; init; }
    public double Duration { get; init; }
    public RouteGeometry Geometry { get; init; } = default!;
    public IReadOnlyList<RouteLeg> Legs { get; init; } = [];
}
/// <summary>LineString geometry of a route or route step.</summary>
public sealed class RouteGeometry
{
    public string Type { get; init; } = "LineString";
    /// <summary>
    /// Each inner array is one position in longitude, latitude order.
    /// </summary>
    public double[][] Coordinates { get; init; } = [];
}
/// <summary>Route leg containing metric travel totals and ordered steps.</summary>
public sealed class RouteLeg
{
    public double Distance { get; init; }
    public double Duration { get; init; }
    public IReadOnlyList<RouteStep> Steps { get; init; } = [];
}
/// <summary>Turn-by-turn instruction and cumulative step geometry.</summary>
public sealed class RouteStep
{
    public string Name { get; init; } = "";
    public double Distance { get; init; }
    public double Duration { get; init; }
    /// <summary>Maneuver instructions and lane details are provider-owned and remain as parsed JSON.</summary>
    public JsonElement Maneuver { get; init; }
    public RouteGeometry Geometry { get; init; } = default!;
}

/// <summary>Redacted exception for a non-success WelmeVik response.</summary>
public sealed class WelmeVikApiException : HttpRequestException
{
    /// <summary>Creates an exception with optional parsed rate-limit metadata and Retry-After delay.</summary>
    public WelmeVikApiException(
        System.Net.HttpStatusCode status,
        string message,
        TimeSpan? retryAfter = null,
        int? dailyLimit = null,
        int? remaining = null) : base(message, null, status)
    {
        // The base constructor stores the status as StatusCode. These properties add the retry and
        // rate-limit data parsed in GetAsync, and each is null when the response lacked it.
        RetryAfter = retryAfter;
        DailyLimit = dailyLimit;
        Remaining = remaining;
    }

    public TimeSpan? RetryAfter { get; }
    public int? DailyLimit { get; }
    public int? Remaining { get; }
}


/// <summary>Server-side .NET client for WelmeVik entitlements, configuration, search, and driving routes.</summary>
/// <remarks>Use this from trusted application code and a private backend relay for browsers. Never expose the API key to browser code.</remarks>
public sealed class WelmeVikClient : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names, match properties case-insensitively and allow numbers
    /// written as strings. This one static instance is shared by every client and call.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Owns the handler through disposeHandler: true, so disposing this client disposes both.
    /// </summary>
    readonly HttpClient http;
    /// <summary>
    /// Always ends in exactly one slash; see the constructor.
    /// </summary>
    readonly Uri baseAddress;
    readonly string apiKey;
    readonly bool navigation;
    /// <summary>
    /// Set once by Dispose and checked at the start of every request path.
    /// </summary>
    bool disposed;

    /// <summary>Creates a client; automatic redirects are rejected because requests carry the API key.</summary>
    /// <exception cref="ArgumentNullException">Options is null.</exception>
    /// <exception cref="ArgumentException">Supplied options are invalid or an automatic-redirect handler is supplied.</exception>
    /// <remarks>The client takes ownership of the handler and disposes it together with the client.</remarks>
    public WelmeVikClient(WelmeVikClientOptions options, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var uri = options.BaseAddress;
        // Relative paths are later resolved against this base, and that resolution drops any base
        // query or fragment, so such URIs are refused along with embedded user info.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Supply an absolute HTTP(S) base address without credentials, query, or fragment.", nameof(options));
        if (uri.Scheme == "http" && !uri.IsLoopback)
            throw new ArgumentException("Use HTTPS for non-local API hosts.", nameof(options));
        // Any whitespace or control character anywhere in the key is rejected, so "ab c" fails as
        // well as an empty or blank key.
        if (string.IsNullOrWhiteSpace(options.ApiKey) || options.ApiKey.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
            throw new ArgumentException("Supply an API key without whitespace or control characters.", nameof(options));
        // HttpClient.Timeout must be positive and at most int.MaxValue milliseconds (about 24.8
        // days), so zero, negative and infinite values are refused.
        if (options.Timeout <= TimeSpan.Zero || options.Timeout.TotalMilliseconds > int.MaxValue)
            throw new ArgumentException("Supply a positive timeout within HttpClient limits.", nameof(options));
        // Only these two handler types are inspected. A supplied one with AllowAutoRedirect true
        // is refused, and the default handler below is built with redirects off.
        if ((handler is HttpClientHandler { AllowAutoRedirect: true }) || (handler is SocketsHttpHandler { AllowAutoRedirect: true }))
            throw new ArgumentException("Disable automatic redirects to avoid forwarding API keys to another host.", nameof(handler));
        baseAddress = new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
        apiKey = options.ApiKey;
        navigation = options.EnableNavigation;
        var owned = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(owned, disposeHandler: true) { Timeout = options.Timeout };
    }

    /// <summary>Gets map and navigation entitlements and exact daily counters for the configured API key.</summary>
    /// <exception cref="WelmeVikApiException">Torneren returns a non-success HTTP status.</exception>
    public Task<WelmeVikResponse<MapAccess>> GetAccessAsync(CancellationToken cancellationToken = default)
        => GetAsync<MapAccess>("api/map/access", cancellationToken);

    /// <summary>Gets map attribution and provider configuration.</summary>
    /// <exception cref="WelmeVikApiException">Torneren returns a non-success HTTP status.</exception>
    public Task<WelmeVikResponse<MapConfiguration>> GetMapConfigurationAsync(CancellationToken cancellationToken = default)
        => GetAsync<MapConfiguration>("api/map/config", cancellationToken);

    /// <summary>Gets the named map locations of the workspace.</summary>
    /// <exception cref="WelmeVikApiException">Torneren returns a non-success HTTP status.</exception>
    public Task<WelmeVikResponse<IReadOnlyList<MapLocation>>> GetLocationsAsync(CancellationToken cancellationToken = default)
        => GetAsync<IReadOnlyList<MapLocation>>("api/map/locations", cancellationToken);

    /// <summary>Gets saved workspace layers and their GeoJSON objects.</summary>
    /// <exception cref="WelmeVikApiException">Torneren returns a non-success HTTP status.</exception>
    public Task<WelmeVikResponse<IReadOnlyList<MapLayer>>> GetLayersAsync(CancellationToken cancellationToken = default)
        => GetAsync<IReadOnlyList<MapLayer>>("api/map/layers", cancellationToken);

    /// <summary>Searches for points and settlements using a trimmed query of three through 200 characters.</summary>
    /// <exception cref="ArgumentException">The query length is outside the allowed range.</exception>
    /// <exception cref="InvalidOperationException">Navigation was not enabled for this client.</exception>
    /// <exception cref="WelmeVikApiException">Torneren returns a non-success HTTP status.</exception>
    public Task<WelmeVikResponse<PlaceSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // Runs before the argument check, so a disposed or navigation-disabled client throws even
        // for a bad query.
        RequireNavigation();
        // Length is measured after trimming: "  ab  " trims to "ab" (2) and throws, while 200
        // characters plus surrounding spaces pass.
        if (query is null || query.Trim().Length is < 3 or > 200)
            throw new ArgumentException("Search text must be 3–200 characters.", nameof(query));
        // EscapeDataString percent-encodes the trimmed text so spaces, ampersands and non-ASCII
        // characters cannot break the query: "a&b c" becomes "a%26b%20c".
        return GetAsync<PlaceSearchResult>($"api/map/search?q={Uri.EscapeDataString(query.Trim())}", cancellationToken);
    }

    /// <summary>Gets a driving route between two distinct WGS84 coordinates in longitude-latitude order.</summary>
    /// <exception cref="ArgumentException">Start and destination are equal at six-decimal precision.</exception>
    /// <exception cref="InvalidOperationException">Navigation was not enabled for this client.</exception>
    /// <exception cref="WelmeVikApiException">Torneren returns a non-success HTTP status.</exception>
    /// <remarks>Provider provides driving only; do not present this as walking, cycling, or transit guidance.</remarks>
    public Task<WelmeVikResponse<DrivingRouteResult>> GetDrivingRouteAsync(GeoPoint start, GeoPoint end, CancellationToken cancellationToken = default)
    {
        RequireNavigation();
        // Endpoints are compared by their six-decimal text: (10.0000001, 50) and (10.0000002, 50)
        // both print "10.000000,50.000000" and are rejected as equal.
        if (start.ToString() == end.ToString()) throw new ArgumentException("Route start and destination must differ at six-decimal precision.");
        // Interpolation calls GeoPoint.ToString, giving for example
        // start=13.400000,52.520000&end=13.377700,52.516300.
        return GetAsync<DrivingRouteResult>($"api/map/route?start={start}&end={end}", cancellationToken);
    }

    /// <summary>
    /// Checks disposal before the navigation flag, so a disposed client always reports
    /// ObjectDisposedException.
    /// </summary>
    void RequireNavigation()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!navigation) throw new InvalidOperationException("Navigation is disabled. Opt in with EnableNavigation=true and use a navigation-enabled key.");
    }

    async Task<WelmeVikResponse<T>> GetAsync<T>(string path, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Stops a cancelled call before any request is built or sent.
        token.ThrowIfCancellationRequested();
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, path));
        // The key travels only in this header and never in the URI, which is built from the base
        // address and a path.
        request.Headers.Add("X-WelmeVik-Key", apiKey);
        request.Headers.Accept.ParseAdd("application/json");
        // ResponseHeadersRead returns once headers arrive, and the ReadFromJsonAsync calls below
        // read the body. The using disposes the response on every exit, including the throws.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // Read before the status check so both results and exceptions carry the counters. Each is
        // null when the header is missing or not an integer.
        var limit = ReadInt(response, "X-RateLimit-Limit");
        var remaining = ReadInt(response, "X-RateLimit-Remaining");
        if (!response.IsSuccessStatusCode)
        {
            // Used when the body yields nothing better, for example "WelmeVik API returned HTTP
            // 429."
            string message = $"WelmeVik API returned HTTP {(int)response.StatusCode}.";
            try
            {
                var problem = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions, token).ConfigureAwait(false);
                // Tried in order detail, message, title, and the first one that is a non-blank
                // string wins. A non-object body, or fields of another type, keep the status
                // message.
                if (problem.ValueKind == JsonValueKind.Object && problem.TryGetProperty("detail", out var detail)
                    && detail.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(detail.GetString()))
                    message = detail.GetString()!;
                else if (problem.ValueKind == JsonValueKind.Object && problem.TryGetProperty("message", out var providerMessage)
                    && providerMessage.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(providerMessage.GetString()))
                    message = providerMessage.GetString()!;
                else if (problem.ValueKind == JsonValueKind.Object && problem.TryGetProperty("title", out var title)
                    && title.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(title.GetString()))
                    message = title.GetString()!;
            }
            catch (JsonException) { /* HTTP status remains authoritative for malformed provider bodies. */ }
            // A relative Retry-After delay is preferred. An absolute date becomes the time left
            // from now, and with neither the value stays null.
            var retryAfter = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
            // A date already past gives a negative span, which is clamped to zero. A null value
            // compares false and stays null.
            if (retryAfter < TimeSpan.Zero) retryAfter = TimeSpan.Zero;
            // Ordinal replacement strips any verbatim copy of the key that the server echoed into
            // the message before it reaches the exception.
            throw new WelmeVikApiException(response.StatusCode, message.Replace(apiKey, "[redacted]", StringComparison.Ordinal), retryAfter, limit, remaining);
        }
        T? data;
        // A malformed success body surfaces as InvalidDataException rather than JsonException.
        try { data = await response.Content.ReadFromJsonAsync<T>(JsonOptions, token).ConfigureAwait(false); }
        catch (JsonException) { throw new InvalidDataException("WelmeVik returned an invalid JSON response."); }
        // A JSON null literal deserializes to null and is rejected here instead of being returned
        // as data.
        return data is null ? throw new InvalidDataException("WelmeVik returned an empty JSON response.")
            : new WelmeVikResponse<T>(data, limit, remaining);
    }
    /// <summary>
    /// Only the first header value is parsed: "500" gives 500, while a missing header, "abc" or a
    /// number beyond int range gives null.
    /// </summary>
    static int? ReadInt(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) && int.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>Disposes the owned HttpClient and its creation-time handler. Do not share handlers between clients.</summary>
    public void Dispose()
    {
        // Repeated calls return here, so Dispose can be called more than once.
        if (disposed) return;
        // Set before disposing so later calls fail at ObjectDisposedException.ThrowIf instead of
        // reaching a disposed HttpClient.
        disposed = true;
        http.Dispose();
    }
}

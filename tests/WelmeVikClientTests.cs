/*
 * Checks WelmeVikClient without a network by handing it a RecordingHandler that returns one
 * prepared response. Each test builds a client through Create, calls one client method, and then
 * inspects either the captured request (path, query, key header) or the parsed data, counters and
 * thrown exception. The first group covers one job per test. The second group covers input checks,
 * their order and the error paths. Where a check must fail before anything is sent, the test
 * asserts that the handler's Request is still null.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace WelmeVik.Tests;

/// <summary>Answers every request with one prepared response and keeps the request it was sent.</summary>
sealed class RecordingHandler(HttpResponseMessage response) : HttpMessageHandler
{
    /// <summary>
    /// Stays null until the first send and then holds the latest request, so a null value proves
    /// that nothing reached the network.
    /// </summary>
    public HttpRequestMessage? Request { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        return Task.FromResult(response);
    }
}

public class WelmeVikClientTests
{
    const string Key = "secret-key";
    static readonly Uri Base = new("https://maps.example.test/");

    static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Navigation defaults to off, so the navigation methods throw unless a test passes navigation:
    /// true; the handler is returned too so the test can read the request.
    /// </summary>
    static (WelmeVikClient Client, RecordingHandler Handler) Create(HttpResponseMessage response, bool navigation = false, Uri? baseAddress = null)
    {
        var handler = new RecordingHandler(response);
        var options = new WelmeVikClientOptions { BaseAddress = baseAddress ?? Base, ApiKey = Key, EnableNavigation = navigation };
        return (new WelmeVikClient(options, handler), handler);
    }

    // Jobs, one test each.

    [Fact]
    public async Task Create_ResolvesPathsUnderTheBaseAddressPath()
    {
        // The base has no trailing slash. Plain relative Uri resolution would replace v1 and give
        // /api/map/access, so this assertion requires the client to keep the base path.
        var (client, handler) = Create(Json("{}"), baseAddress: new Uri("https://maps.example.test/v1"));
        await client.GetAccessAsync();
        Assert.Equal("https://maps.example.test/v1/api/map/access", handler.Request!.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task GetAccess_SendsKeyInHeaderOnlyAndReadsCounters()
    {
        var response = Json("""{"map":true,"navigation":false,"dailyLimit":1000,"remaining":998}""");
        // The counters come both in the body and in the headers; the last two assertions check
        // each source separately.
        response.Headers.Add("X-RateLimit-Limit", "1000");
        response.Headers.Add("X-RateLimit-Remaining", "998");
        var (client, handler) = Create(response);

        var result = await client.GetAccessAsync();

        Assert.Equal("/api/map/access", handler.Request!.RequestUri!.AbsolutePath);
        // The key must appear neither in the query nor anywhere in the URI, only once in the
        // X-WelmeVik-Key header.
        Assert.Equal("", handler.Request.RequestUri.Query);
        Assert.DoesNotContain(Key, handler.Request.RequestUri.AbsoluteUri);
        Assert.Equal([Key], handler.Request.Headers.GetValues("X-WelmeVik-Key"));
        Assert.True(result.Data.Map);
        Assert.False(result.Data.Navigation);
        Assert.Equal((1000, 998), (result.Data.DailyLimit, result.Data.Remaining));
        Assert.Equal((1000, 998), (result.DailyLimit, result.Remaining));
    }

    [Fact]
    public async Task GetMapConfiguration_KeepsUnnamedFieldsInAdditionalProperties()
    {
        // Five fields map to named properties, and tileSize and style have none, so only those two
        // may land in AdditionalProperties.
        var (client, handler) = Create(Json("""
            {"url":"https://tiles.example.test/{z}/{x}/{y}.png","attribution":"© Example","attributionUrl":"https://example.test/copyright",
             "maxZoom":18,"colorize":"#336699","tileSize":256,"style":{"theme":"dark"}}
            """));

        var config = (await client.GetMapConfigurationAsync()).Data;

        Assert.Equal("/api/map/config", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Equal("https://tiles.example.test/{z}/{x}/{y}.png", config.Url);
        Assert.Equal("© Example", config.Attribution);
        Assert.Equal("https://example.test/copyright", config.AttributionUrl);
        Assert.Equal(18, config.MaxZoom);
        Assert.Equal("#336699", config.Colorize);
        // Order() makes the check independent of the dictionary's key order.
        Assert.Equal(["style", "tileSize"], config.AdditionalProperties!.Keys.Order());
        Assert.Equal(256, config.AdditionalProperties["tileSize"].GetInt32());
        Assert.Equal("dark", config.AdditionalProperties["style"].GetProperty("theme").GetString());
    }

    [Fact]
    public async Task GetLocations_ReadsTheList()
    {
        var (client, handler) = Create(Json("""[{"id":"0f8fad5b-d9cb-469f-a165-70867728950e","title":"Harbour","coordinates":[10.75,59.91]}]"""));

        var location = Assert.Single((await client.GetLocationsAsync()).Data);

        Assert.Equal("/api/map/locations", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), location.Id);
        Assert.Equal("Harbour", location.Title);
        Assert.Equal([10.75, 59.91], location.Coordinates);
    }

    [Fact]
    public async Task GetLayers_KeepsEachGeoJson()
    {
        var (client, handler) = Create(Json("""
            [{"id":"7c9e6679-7425-40de-944b-e07fc1f90ae7","name":"Trails","geoJson":{"type":"FeatureCollection","features":[{"type":"Feature"}]}}]
            """));

        var layer = Assert.Single((await client.GetLayersAsync()).Data);

        Assert.Equal("/api/map/layers", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Equal(Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7"), layer.Id);
        Assert.Equal("Trails", layer.Name);
        Assert.Equal("FeatureCollection", layer.GeoJson.GetProperty("type").GetString());
        Assert.Equal(1, layer.GeoJson.GetProperty("features").GetArrayLength());
    }

    [Fact]
    public async Task Search_SendsTrimmedEscapedTextAndReadsFeatures()
    {
        var (client, handler) = Create(Json("""
            {"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[10.75,59.91]},
             "properties":{"name":"Harbour & Quay","kind":"point"}}]}
            """), navigation: true);

        // The text is trimmed to "a&b c" before escaping, and the assertion below requires & as
        // %26 and the space as %20, not +.
        var result = (await client.SearchAsync("  a&b c  ")).Data;

        Assert.Equal("/api/map/search", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Equal("?q=a%26b%20c", handler.Request.RequestUri.Query);
        var feature = Assert.Single(result.Features);
        Assert.Equal([10.75, 59.91], feature.Geometry.Coordinates);
        Assert.Equal("Harbour & Quay", feature.Properties["name"].GetString());
        Assert.Equal("point", feature.Properties["kind"].GetString());
    }

    [Fact]
    public async Task GetDrivingRoute_SendsSixDecimalPointsAndReadsTheRoute()
    {
        var (client, handler) = Create(Json("""
            {"code":"Ok","waypoints":[{"name":"A","location":[13.4,52.52]},{"name":"B","location":[13.3777,52.5163]}],
             "routes":[{"distance":1550.5,"duration":111.6,"geometry":{"type":"LineString","coordinates":[[13.4,52.52],[13.3777,52.5163]]},
               "legs":[{"distance":1550.5,"duration":111.6,"steps":[{"name":"A","distance":1550.5,"duration":111.6,"maneuver":{"type":"depart"}}]}]}]}
            """), navigation: true);

        var result = (await client.GetDrivingRouteAsync(new GeoPoint(13.4, 52.52), new GeoPoint(13.3777, 52.5163))).Data;

        Assert.Equal("/api/map/route", handler.Request!.RequestUri!.AbsolutePath);
        // Coordinates go out with six decimals and a dot, so 13.4 becomes 13.400000.
        Assert.Equal("?start=13.400000,52.520000&end=13.377700,52.516300", handler.Request.RequestUri.Query);
        Assert.Equal("Ok", result.Code);
        Assert.Equal(2, result.Waypoints.GetArrayLength());
        var route = Assert.Single(result.Routes);
        Assert.Equal((1550.5, 111.6), (route.Distance, route.Duration));
        Assert.Equal([13.3777, 52.5163], route.Geometry.Coordinates[1]);
        var leg = Assert.Single(route.Legs);
        Assert.Equal("depart", Assert.Single(leg.Steps).Maneuver.GetProperty("type").GetString());
    }

    [Fact]
    public async Task ApiError_ThrowsWithRedactedDetailRetryAfterAndCounters()
    {
        // The $$ raw string puts the real key into the detail text, and the message must then show
        // [redacted] in its place.
        var response = Json($$"""{"title":"Too Many Requests","detail":"Key {{Key}} used its daily limit."}""", HttpStatusCode.TooManyRequests);
        response.Headers.Add("Retry-After", "120");
        response.Headers.Add("X-RateLimit-Limit", "3");
        response.Headers.Add("X-RateLimit-Remaining", "0");
        var (client, _) = Create(response);

        var error = await Assert.ThrowsAsync<WelmeVikApiException>(() => client.GetLocationsAsync());

        Assert.Equal(HttpStatusCode.TooManyRequests, error.StatusCode);
        Assert.Equal("Key [redacted] used its daily limit.", error.Message);
        Assert.Equal(TimeSpan.FromSeconds(120), error.RetryAfter);
        Assert.Equal((3, 0), (error.DailyLimit, error.Remaining));
    }

    [Fact]
    public async Task Dispose_CanRepeatAndLaterCallsThrow()
    {
        var (client, handler) = Create(Json("[]"));
        client.Dispose();
        // A second Dispose must not throw. The later call throws ObjectDisposedException before
        // any send, which Request staying null confirms.
        client.Dispose();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.GetLayersAsync());
        Assert.Null(handler.Request);
    }

    // Rules and error paths that the jobs rest on.

    [Fact]
    public void Options_InvalidValuesAndRedirectingHandlersAreRefused()
    {
        // Every default here is valid, so each case below changes exactly one value.
        static WelmeVikClientOptions Options(string uri = "https://maps.example.test/", string key = Key, double seconds = 30)
            => new() { BaseAddress = new Uri(uri, UriKind.RelativeOrAbsolute), ApiKey = key, Timeout = TimeSpan.FromSeconds(seconds) };

        Assert.Throws<ArgumentNullException>(() => new WelmeVikClient(null!));
        // From left to right, the refused cases are: a relative URI, a non-HTTP scheme, user info,
        // a query, a fragment, plain http on this host, a blank key, a key containing a space, a
        // zero timeout, and 25 days, which is longer than int.MaxValue milliseconds (about 24.8
        // days). Assert.Throws needs the exact type, so these must be ArgumentException itself.
        foreach (var options in new[]
        {
            Options(uri: "api/map"), Options(uri: "ftp://maps.example.test/"), Options(uri: "https://user:pw@maps.example.test/"),
            Options(uri: "https://maps.example.test/?region=eu"), Options(uri: "https://maps.example.test/#top"),
            Options(uri: "http://maps.example.test/"), Options(key: " "), Options(key: "ab c"),
            Options(seconds: 0), Options(seconds: TimeSpan.FromDays(25).TotalSeconds),
        })
            Assert.Throws<ArgumentException>(() => new WelmeVikClient(options));
        // Both handler types follow redirects by default and are refused; the same kind of handler
        // with AllowAutoRedirect off is accepted below.
        Assert.Throws<ArgumentException>(() => new WelmeVikClient(Options(), new HttpClientHandler()));
        Assert.Throws<ArgumentException>(() => new WelmeVikClient(Options(), new SocketsHttpHandler()));

        // Plain http is accepted for the loopback address, unlike the named host above; the test
        // passes as long as construction does not throw.
        using var local = new WelmeVikClient(Options(uri: "http://127.0.0.1:5080"), new HttpClientHandler { AllowAutoRedirect = false });
    }

    [Fact]
    public async Task NavigationMethods_CheckDisposalThenNavigationBeforeArguments()
    {
        var (client, handler) = Create(Json("{}"));
        // With navigation off, "ab" is too short and the two points are equal, yet
        // InvalidOperationException comes first. After Dispose, ObjectDisposedException wins over
        // both checks.
        var point = new GeoPoint(10, 50);

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SearchAsync("ab"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetDrivingRouteAsync(point, point));
        client.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.SearchAsync("ab"));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.GetDrivingRouteAsync(point, point));
        Assert.Null(handler.Request);
    }

    [Fact]
    public async Task Search_MeasuresLengthAfterTrimming()
    {
        var (client, handler) = Create(Json("""{"type":"FeatureCollection","features":[]}"""), navigation: true);

        // Because the exact type is required, null must give ArgumentException rather than its
        // subclass ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SearchAsync(null!));
        // "  ab  " trims to 2 characters, below the minimum of 3; 201 characters are above the
        // maximum of 200.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SearchAsync("  ab  "));
        await Assert.ThrowsAsync<ArgumentException>(() => client.SearchAsync(new string('x', 201)));
        Assert.Null(handler.Request);

        // This call sends 204 characters, which pass because only 200 are left after trimming.
        await client.SearchAsync("  " + new string('x', 200) + "  ");
        Assert.Equal("?q=" + new string('x', 200), handler.Request!.RequestUri!.Query);
    }

    [Fact]
    public void GeoPoint_RefusesOutOfRangeAndPrintsInvariantSixDecimals()
    {
        Assert.Equal("longitude", Assert.Throws<ArgumentOutOfRangeException>(() => new GeoPoint(180.000001, 0)).ParamName);
        // NaN fails every range comparison, so it is refused as a longitude.
        Assert.Equal("longitude", Assert.Throws<ArgumentOutOfRangeException>(() => new GeoPoint(double.NaN, 0)).ParamName);
        // The latitude limit lies between 85.05112878, which is accepted below, and 85.06, which
        // is refused, in both directions.
        Assert.Equal("latitude", Assert.Throws<ArgumentOutOfRangeException>(() => new GeoPoint(0, 85.06)).ParamName);
        Assert.Equal("latitude", Assert.Throws<ArgumentOutOfRangeException>(() => new GeoPoint(0, -85.06)).ParamName);

        // Setting a culture whose decimal separator is a comma proves that ToString ignores the
        // current culture. The finally block restores the old culture so other tests are
        // unaffected; -85.05112878 rounds to -85.051129.
        var previous = CultureInfo.CurrentCulture;
        var decimalComma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        decimalComma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = decimalComma;
        try
        {
            Assert.Equal("-180.000000,-85.051129", new GeoPoint(-180, -85.05112878).ToString());
            Assert.Equal("13.400000,52.520000", new GeoPoint(13.4, 52.52).ToString());
        }
        finally { CultureInfo.CurrentCulture = previous; }
    }

    [Fact]
    public async Task GetDrivingRoute_RefusesEndpointsEqualAtSixDecimals()
    {
        var (client, handler) = Create(Json("{}"), navigation: true);

        // Both longitudes print as 10.000000, so the endpoints count as equal and the route is
        // refused before sending.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetDrivingRouteAsync(new GeoPoint(10.0000001, 50), new GeoPoint(10.0000002, 50)));
        Assert.Null(handler.Request);
    }

    [Theory]
    [InlineData("""{"title":"t","message":"m","detail":"d"}""", "d")]
    [InlineData("""{"title":"t","message":"m","detail":" "}""", "m")]
    [InlineData("""{"title":"t","message":42}""", "t")]
    [InlineData("""["detail"]""", "WelmeVik API returned HTTP 503.")]
    [InlineData("<html>unavailable</html>", "WelmeVik API returned HTTP 503.")]
    public async Task ApiError_TakesDetailThenMessageThenTitleThenStatus(string body, string expected)
    {
        var (client, _) = Create(Json(body, HttpStatusCode.ServiceUnavailable));

        var error = await Assert.ThrowsAsync<WelmeVikApiException>(() => client.GetAccessAsync());

        Assert.Equal(expected, error.Message);
        Assert.Null(error.RetryAfter);
        // None of these responses has rate-limit or Retry-After headers, so all three stay null.
        Assert.Equal((null, null), (error.DailyLimit, error.Remaining));
    }

    [Fact]
    public async Task ApiError_PastRetryAfterDateGivesZero()
    {
        var response = Json("{}", HttpStatusCode.TooManyRequests);
        // A Retry-After date one hour in the past gives zero rather than a negative wait.
        response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddHours(-1));
        var (client, _) = Create(response);

        var error = await Assert.ThrowsAsync<WelmeVikApiException>(() => client.GetAccessAsync());

        Assert.Equal(TimeSpan.Zero, error.RetryAfter);
    }

    [Fact]
    public async Task Counters_AreNullWhenMissingOrNotAnInteger()
    {
        var response = Json("[]");
        // A counter header that is not an integer gives null, as does the absent
        // X-RateLimit-Remaining.
        response.Headers.Add("X-RateLimit-Limit", "many");
        var (client, _) = Create(response);

        var result = await client.GetLocationsAsync();

        Assert.Equal((null, null), (result.DailyLimit, result.Remaining));
    }

    [Theory]
    [InlineData("{\"map\":")]
    [InlineData("null")]
    public async Task SuccessBody_MalformedOrNullThrowsInvalidData(string body)
    {
        var (client, _) = Create(Json(body));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetAccessAsync());
    }
}

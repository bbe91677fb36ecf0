/*
 * Tests XrayRouteProfile on the Samples subscription. Validate must accept every transport and
 * reject a route that breaks a single rule. DescribeTransports must map tags to transports, and
 * PrepareAsync must build one local inbound, outbound and routing rule per route plus a rewritten
 * profile. Resolve stands in for DNS so no network is used, and Expected lists each route's host,
 * returned IPv4 address and transport in the order PrepareAsync emits them.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using static DalmeRia.Protocol.Tests.Samples;

namespace DalmeRia.Protocol.Tests;

public class XrayRouteProfileTests
{
    private const string Routes = "brilerel.xray_routes.routes";
    /// <summary>
    /// The trailing dot lets a field name be appended directly.
    /// </summary>
    private const string De = Routes + ".route:DE:VLESS.";

    private static readonly (string Tag, string Host, string Address, string Transport)[] Expected =
    [
        ("route:DE:VLESS", "de.brilerel.space", "192.0.2.1", "xhttp"),
        ("route:RU:VLESS", "ru.brilerel.space", "192.0.2.2", "ws"),
        ("route:NL:VLESS", "nl.brilerel.space", "198.51.100.3", "httpupgrade"),
        ("route:AUTO:VLESS", "auto.brilerel.space", "203.0.113.4", "tcp")
    ];

    /// <summary>
    /// The IPv6 address comes first, yet tests expect the IPv4 one in the config; a host missing
    /// from Expected makes Single throw.
    /// </summary>
    private static Task<IPAddress[]> Resolve(string host, CancellationToken token) =>
        Task.FromResult(new[] { IPAddress.Parse("2001:db8::1"), IPAddress.Parse(Expected.Single(route => route.Host == host).Address) });

    [Fact]
    public void Validate_AcceptsEveryTransportAndProfileWithoutRoutes()
    {
        XrayRouteProfile.Validate(Subscription().ToJsonString());
        // A brilerel section without xray_routes is valid.
        XrayRouteProfile.Validate("""{"outbounds":[],"brilerel":{}}""");
    }

    /// <summary>
    /// Each row breaks one rule: version 2, 33 routes, a lowercase tag part, and wrong protocol,
    /// host, sni, unhyphenated uuid, port, fingerprint. The rest cover alpn that is empty, repeated
    /// or unknown, paths with a double slash, space, fragment or 257 characters, and grpc as mode
    /// or transport.
    /// </summary>
    public static TheoryData<string, string> RouteFaults => new()
    {
        { "brilerel.xray_routes.version", "2" },
        { Routes, "{" + string.Join(",", Enumerable.Range(0, 33).Select(index => $"\"route:DE:R{index}\":{Route("de", "tcp")}")) + "}" },
        { Routes + ".route:de:VLESS", Route("de", "tcp") },
        { De + "protocol", "\"vmess\"" },
        { De + "host", "\"de.example.com\"" },
        { De + "sni", "\"brilerel.space.example.com\"" },
        { De + "uuid", "\"9b2f6c1e3d4a4f5b8c7d1e2f3a4b5c6d\"" },
        { De + "port", "65536" },
        { De + "fingerprint", "\"Chrome 120\"" },
        { De + "alpn", "[]" },
        { De + "alpn", "[\"h2\",\"http/1.1\",\"h3\",\"h2\"]" },
        { De + "alpn", "[\"h2\",\"spdy/3\"]" },
        { De + "path", "\"//x\"" },
        { De + "path", "\"/a b\"" },
        { De + "path", "\"/a#b\"" },
        { De + "path", $"\"/{new string('a', 256)}\"" },
        { De + "mode", "\"grpc\"" },
        { De + "transport", "\"grpc\"" }
    };

    [Theory]
    [MemberData(nameof(RouteFaults))]
    public void Validate_RejectsRouteThatBreaksARule(string path, string json)
    {
        var profile = Change(Subscription(), path, json);

        Assert.Throws<InvalidDataException>(() => XrayRouteProfile.Validate(profile));
    }

    [Fact]
    public void DescribeTransports_MapsEachTagToItsTransport()
    {
        using var document = JsonDocument.Parse(Subscription().ToJsonString());

        Assert.Equal(Expected.ToDictionary(route => route.Tag, route => route.Transport), XrayRouteProfile.DescribeTransports(document.RootElement));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("route:AUTO:VLESS")]
    [InlineData("🚀 автоподбор")]
    public async Task PrepareAsync_RelaysEveryRouteThroughItsOwnLocalPort(string? pick)
    {
        var runtime = await XrayRouteProfile.PrepareAsync(Subscription().ToJsonString(), Resolve, CancellationToken.None, pick);

        Assert.NotNull(runtime);
        // Distinct count equal to route count means no two routes share a local port.
        Assert.Equal(Expected.Length, runtime.Ports.Distinct().Count());
        var xray = JsonNode.Parse(runtime.Xray)!;
        // Entry i of inbounds, outbounds and routing rules all belong to Expected[i], so Ports[i]
        // pairs with route i.
        foreach (var (route, index) in Expected.Select((route, index) => (route, index)))
        {
            var inbound = xray["inbounds"]![index]!;
            var outbound = xray["outbounds"]![index]!;
            var rule = xray["routing"]!["rules"]![index]!;
            Assert.Equal(("local:" + route.Tag, "127.0.0.1", runtime.Ports[index]), ((string)inbound["tag"]!, (string)inbound["listen"]!, (int)inbound["port"]!));
            Assert.Equal((route.Tag, "vless", route.Address, route.Transport),
                ((string)outbound["tag"]!, (string)outbound["protocol"]!, (string)outbound["settings"]!["vnext"]![0]!["address"]!, (string)outbound["streamSettings"]!["network"]!));
            Assert.Equal(("local:" + route.Tag, route.Tag), ((string)rule["inboundTag"]![0]!, (string)rule["outboundTag"]!));
        }
        // The route's path is carried into xhttpSettings.
        Assert.Equal("/de", (string)xray["outbounds"]![0]!["streamSettings"]!["xhttpSettings"]!["path"]!);

        var outbounds = JsonNode.Parse(runtime.Profile)!["outbounds"]!.AsArray();
        // The existing route:DE:VLESS outbound is replaced in place by a SOCKS relay, and routes
        // without an outbound are appended in Expected order.
        Assert.Equal(["direct", AutoSelect, "route:DE", "route:RU", "route:DE:VLESS", "vless-a", "route:RU:VLESS", "route:NL:VLESS", "route:AUTO:VLESS"],
            outbounds.Select(item => (string)item!["tag"]!));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse($$"""{"type":"socks","tag":"route:DE:VLESS","server":"127.0.0.1","server_port":{{runtime.Ports[0]}}}"""), outbounds[4]));
        // The selector loses vless-a and its default and lists the DE, NL and AUTO relays, but not
        // RU.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse($$"""{"type":"selector","tag":"{{AutoSelect}}","outbounds":["route:DE:VLESS","route:NL:VLESS","route:AUTO:VLESS"]}"""), outbounds[1]));
        // The previously empty route:DE and route:RU selectors each receive their relay.
        Assert.Equal("[\"route:DE:VLESS\"]", outbounds[2]!["outbounds"]!.ToJsonString());
        Assert.Equal("[\"route:RU:VLESS\"]", outbounds[3]!["outbounds"]!.ToJsonString());
    }

    [Fact]
    public async Task PrepareAsync_SpecificPickKeepsOnlyThatRoute()
    {
        var runtime = await XrayRouteProfile.PrepareAsync(Subscription().ToJsonString(), Resolve, CancellationToken.None, "route:DE:VLESS");

        Assert.NotNull(runtime);
        Assert.Single(runtime.Ports);
        Assert.Equal("route:DE:VLESS", (string)Assert.Single(JsonNode.Parse(runtime.Xray)!["outbounds"]!.AsArray())!["tag"]!);
        var auto = JsonNode.Parse(runtime.Profile)!["outbounds"]![1]!;
        // With a specific pick the selector keeps vless-a and its default and only appends the
        // picked route.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse($$"""{"type":"selector","tag":"{{AutoSelect}}","outbounds":["vless-a","route:DE:VLESS"],"default":"vless-a"}"""), auto));
    }

    [Theory]
    [InlineData("route:FR:VLESS", false)]
    [InlineData(null, true)]
    public async Task PrepareAsync_GivesNullWhenNoRouteApplies(string? pick, bool withoutRoutes)
    {
        // An unknown pick or an empty routes table yields null rather than an exception.
        var profile = withoutRoutes ? Change(Subscription(), Routes, "{}") : Subscription().ToJsonString();

        Assert.Null(await XrayRouteProfile.PrepareAsync(profile, Resolve, CancellationToken.None, pick));
    }

    [Fact]
    public async Task PrepareAsync_RejectsHostWithOnlyIpv6Addresses()
    {
        // A host that resolves only to IPv6 addresses is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => XrayRouteProfile.PrepareAsync(Subscription().ToJsonString(),
            (_, _) => Task.FromResult(new[] { IPAddress.Parse("2001:db8::1") }), CancellationToken.None));
    }
}

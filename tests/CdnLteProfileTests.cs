/*
 * Checks CdnLteProfile against the Samples subscription. Attach must store the decoded outbound
 * under brilerel.cdn_lte and insert a local SOCKS route right after the AutoSelect selector. It
 * must reject malformed metadata, outbounds that differ in one exact-checked field, and profiles
 * already attached or lacking the selector. HasValidMetadata, UseSocksPort and BuildXrayConfig are
 * then tested on the attached profile. Each negative case alters one field through Samples.Change.
 */
using System.Text;
using System.Text.Json.Nodes;
using static DalmeRia.Protocol.Tests.Samples;

namespace DalmeRia.Protocol.Tests;

public class CdnLteProfileTests
{
    /// <summary>
    /// Outbound prefixes paths inside the metadata; Local is the inserted route at index 2, after
    /// direct and the AutoSelect selector.
    /// </summary>
    private const string Outbound = "outbound.";
    private const string Local = "outbounds.2.";

    [Fact]
    public void Attach_StoresOutboundAndInsertsLocalRouteAfterAutoSelect()
    {
        var profile = Subscription().ToJsonString();
        // Whitespace-only metadata returns the very same string instance, which is why Assert.Same
        // is used rather than Equal.
        Assert.Same(profile, CdnLteProfile.Attach(profile, " "));

        var root = JsonNode.Parse(CdnLteProfile.Attach(profile, Encode(Metadata())))!;

        Assert.True(JsonNode.DeepEquals(CdnOutbound(), root["brilerel"]!["cdn_lte"]));
        // Attaching keeps the existing xray_routes section beside cdn_lte.
        Assert.NotNull(root["brilerel"]!["xray_routes"]);
        var outbounds = root["outbounds"]!.AsArray();
        Assert.Equal(["direct", AutoSelect, "route:DE:LTE", "route:DE", "route:RU", "route:DE:VLESS", "vless-a"],
            outbounds.Select(item => (string)item!["tag"]!));
        // The inserted route starts on server port 1; UseSocksPort later replaces it with the real
        // port, as the later test shows with 10808.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"type":"socks","tag":"route:DE:LTE","server":"127.0.0.1","server_port":1}"""), outbounds[2]));
    }

    [Theory]
    [InlineData("large")]
    [InlineData("base64")]
    [InlineData("utf8")]
    [InlineData("array")]
    [InlineData("version")]
    public void Attach_RejectsMalformedMetadata(string fault)
    {
        var metadata = Metadata();
        // The long note makes the payload too large; the "?" marks the one byte the utf8 case
        // swaps for 0xFF, which is never valid in UTF-8.
        metadata["note"] = fault == "large" ? new string('x', 6200) : "?";
        var bytes = Encoding.UTF8.GetBytes(metadata.ToJsonString());
        // Each case breaks a different layer: base64 text, UTF-8 decoding, the JSON root being an
        // object, and the version number.
        var encoded = fault switch
        {
            "base64" => "bm90 base64!",
            "utf8" => Convert.ToBase64String(bytes.Select(value => value == (byte)'?' ? (byte)0xFF : value).ToArray()),
            "array" => Convert.ToBase64String("[]"u8),
            "version" => Encode(JsonNode.Parse(Change(metadata, "version", "2"))!),
            _ => Convert.ToBase64String(bytes)
        };

        Assert.Throws<InvalidDataException>(() => CdnLteProfile.Attach(Subscription().ToJsonString(), encoded));
    }

    [Theory]
    [InlineData(Outbound + "settings.vnext.0.address", "\"other.cdn-gateway.example\"")]
    [InlineData(Outbound + "streamSettings.tlsSettings.alpn", "[\"h2\"]")]
    [InlineData(Outbound + "streamSettings.xhttpSettings.path", "\"/\"")]
    [InlineData(Outbound + "streamSettings.xhttpSettings.path", "\"lte\"")]
    [InlineData(Outbound + "streamSettings.xhttpSettings.extra.scMaxEachPostBytes", "\"4096\"")]
    public void Attach_RejectsOutboundThatFailsAnExactCheck(string path, string json)
    {
        var encoded = Encode(JsonNode.Parse(Change(Metadata(), path, json))!);

        Assert.Throws<InvalidDataException>(() => CdnLteProfile.Attach(Subscription().ToJsonString(), encoded));
    }

    [Theory]
    [InlineData("outbounds.0.tag", "\"route:DE:LTE\"")]
    [InlineData("brilerel.cdn_lte", "{}")]
    [InlineData("outbounds.1.tag", "\"group\"")]
    [InlineData("outbounds.1.type", "\"direct\"")]
    public void Attach_RejectsProfileAlreadyAttachedOrWithoutAutoSelect(string path, string json)
    {
        var profile = Change(Subscription(), path, json);

        Assert.Throws<InvalidDataException>(() => CdnLteProfile.Attach(profile, Encode(Metadata())));
    }

    [Fact]
    public void HasValidMetadata_HoldsOnlyForIntactAttachedProfile()
    {
        Assert.True(CdnLteProfile.HasValidMetadata(Attached()));

        // Truncated JSON yields false rather than an exception; tampering with the stored outbound
        // or renaming the local route also yields false.
        Assert.False(CdnLteProfile.HasValidMetadata("{\"outbounds\":"));
        Assert.False(CdnLteProfile.HasValidMetadata(Subscription().ToJsonString()));
        Assert.False(CdnLteProfile.HasValidMetadata(Change(JsonNode.Parse(Attached())!, "brilerel.cdn_lte.streamSettings.xhttpSettings.path", "\"/\"")));
        Assert.False(CdnLteProfile.HasValidMetadata(Change(JsonNode.Parse(Attached())!, "brilerel.cdn_lte.settings", "\"vnext\"")));
        Assert.False(CdnLteProfile.HasValidMetadata(Change(JsonNode.Parse(Attached())!, Local + "tag", "\"local\"")));
    }

    [Fact]
    public void UseSocksPort_AndBuildXrayConfig_PointRouteAtLocalPort()
    {
        var profile = JsonNode.Parse(CdnLteProfile.UseSocksPort(Attached(), 10808))!;

        Assert.Equal(10808, (int)profile["outbounds"]![2]!["server_port"]!);
        // Route rules gain a direct rule before the existing one, and DNS rules gain local-dns
        // before remote.
        Assert.Equal(["direct", "vless-a"], profile["route"]!["rules"]!.AsArray().Select(rule => (string)rule!["outbound"]!));
        Assert.Equal(["local-dns", "remote"], profile["dns"]!["rules"]!.AsArray().Select(rule => (string)rule!["server"]!));
        // Without route and dns sections UseSocksPort must not create them.
        var bare = JsonNode.Parse(Attached())!.AsObject();
        bare.Remove("route");
        bare.Remove("dns");
        var untouched = JsonNode.Parse(CdnLteProfile.UseSocksPort(bare.ToJsonString(), 10808))!.AsObject();
        Assert.False(untouched.ContainsKey("route") || untouched.ContainsKey("dns"));

        var xray = JsonNode.Parse(CdnLteProfile.BuildXrayConfig(profile.ToJsonString(), 10808))!;

        var inbound = Assert.Single(xray["inbounds"]!.AsArray())!;
        Assert.Equal(("127.0.0.1", 10808, "socks"), ((string)inbound["listen"]!, (int)inbound["port"]!, (string)inbound["protocol"]!));
        var outbound = Assert.Single(xray["outbounds"]!.AsArray())!;
        Assert.Equal("route:DE:LTE", (string)outbound["tag"]!);
        // The Xray outbound dials some address other than CdnHost while TLS keeps CdnHost as
        // serverName.
        Assert.NotEqual(CdnHost, (string)outbound["settings"]!["vnext"]![0]!["address"]!);
        Assert.Equal(CdnHost, (string)outbound["streamSettings"]!["tlsSettings"]!["serverName"]!);
    }

    [Theory]
    [InlineData(0, "", "")]
    [InlineData(10808, Local + "tag", "\"local\"")]
    [InlineData(10808, Local + "type", "\"direct\"")]
    public void UseSocksPort_RejectsBadPortOrLocalRoute(int port, string path, string json)
    {
        var profile = path == "" ? Attached() : Change(JsonNode.Parse(Attached())!, path, json);

        Assert.Throws<InvalidDataException>(() => CdnLteProfile.UseSocksPort(profile, port));
    }

    [Theory]
    [InlineData(65536, true)]
    [InlineData(10808, false)]
    public void BuildXrayConfig_RejectsBadPortOrMissingMetadata(int port, bool attached)
    {
        var profile = attached ? Attached() : Subscription().ToJsonString();

        Assert.Throws<InvalidDataException>(() => CdnLteProfile.BuildXrayConfig(profile, port));
    }
}

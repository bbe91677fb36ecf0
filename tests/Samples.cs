/*
 * Every member parses or builds new nodes on each call, so a test that mutates its copy through
 * Change cannot affect another test. Metadata and Encode produce the base64 UTF-8 JSON form that
 * CdnLteProfile.Attach takes, and Attached runs that attach step once for tests that need an
 * attached profile.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace DalmeRia.Protocol.Tests;

/// <summary>
/// One sample subscription with a route of each transport, and one valid CDN LTE outbound.
/// Tests change a single field of them through <see cref="Change"/>.
/// </summary>
internal static class Samples
{
    public const string AutoSelect = "Автоподбор";
    public const string CdnHost = "front.cdn-gateway.example";

    /// <summary>
    /// In these $$ raw strings double braces interpolate and single braces stay literal JSON. Only
    /// route:DE:VLESS also exists as an outbound; the RU, NL and AUTO routes have none, which the
    /// XrayRouteProfile tests rely on.
    /// </summary>
    public static JsonObject Subscription() => JsonNode.Parse($$"""
        {"outbounds":[{"type":"direct","tag":"direct"},
          {"type":"selector","tag":"{{AutoSelect}}","outbounds":["vless-a"],"default":"vless-a"},
          {"type":"selector","tag":"route:DE","outbounds":[]},{"type":"selector","tag":"route:RU","outbounds":[]},
          {"type":"vless","tag":"route:DE:VLESS"},{"type":"vless","tag":"vless-a"}],
         "route":{"rules":[{"outbound":"vless-a"}]},"dns":{"rules":[{"server":"remote"}]},
         "brilerel":{"xray_routes":{"version":1,"routes":{
           "route:DE:VLESS":{{Route("de", "xhttp")}},"route:RU:VLESS":{{Route("ru", "ws")}},
           "route:NL:VLESS":{{Route("nl", "httpupgrade")}},"route:AUTO:VLESS":{{Route("auto", "tcp")}} } } } }
        """)!.AsObject();

    /// <summary>
    /// Host and path come from name, so "de" gives a host beginning "de." and the path "/de".
    /// </summary>
    public static string Route(string name, string transport) => $$"""
        {"protocol":"vless","host":"{{name}}.brilerel.space","sni":"cdn.brilerel.space","port":443,
         "uuid":"9b2f6c1e-3d4a-4f5b-8c7d-1e2f3a4b5c6d","fingerprint":"chrome","alpn":["h2","http/1.1"],
         "transport":"{{transport}}","path":"/{{name}}","mode":"auto"}
        """;

    public static JsonObject CdnOutbound() => JsonNode.Parse($$"""
        {"tag":"route:DE:LTE","protocol":"vless",
         "settings":{"vnext":[{"address":"{{CdnHost}}","port":443,
           "users":[{"id":"3f1c2b7a-8d4e-4a6b-9c0d-5e6f7a8b9c0d","encryption":"none"}]}]},
         "streamSettings":{"network":"xhttp","security":"tls",
           "tlsSettings":{"serverName":"{{CdnHost}}","fingerprint":"chrome","alpn":["h2","http/1.1"]},
           "xhttpSettings":{"path":"/lte","mode":"packet-up","extra":{"uplinkHTTPMethod":"GET",
             "uplinkDataPlacement":"header","uplinkDataKey":"data","scMaxEachPostBytes":4096,
             "scMinPostsIntervalMs":30,"serverMaxHeaderBytes":32768,"noSSEHeader":true} } } }
        """)!.AsObject();

    /// <summary>
    /// Version 1 is the only version the tests expect to be accepted.
    /// </summary>
    public static JsonObject Metadata() => new() { ["version"] = 1, ["outbound"] = CdnOutbound() };

    public static string Encode(JsonNode node) => Convert.ToBase64String(Encoding.UTF8.GetBytes(node.ToJsonString()));

    public static string Attached() => CdnLteProfile.Attach(Subscription().ToJsonString(), Encode(Metadata()));

    /// <summary>
    /// Sets the dot-separated path (array items by index) to the given JSON and returns the whole
    /// document as text.
    /// </summary>
    public static string Change(JsonNode root, string path, string json)
    {
        var parts = path.Split('.');
        // Numeric parts index arrays and others name properties, so "outbounds.1.tag" walks
        // root["outbounds"][1] and then sets "tag"; a missing step throws NullReferenceException.
        var parent = parts[..^1].Aggregate(root, (node, part) => int.TryParse(part, out var index) ? node[index]! : node[part]!);
        // The last part is always used as a property name, so a path must end at an object key;
        // root itself is changed in place.
        parent[parts[^1]] = JsonNode.Parse(json);
        return root.ToJsonString();
    }
}

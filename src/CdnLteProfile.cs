/*
 * Adds a second proxy route to a JSON profile, checks it, and builds the configs that use it.
 * Attach decodes Base64 JSON metadata and checks it against one fixed VLESS over XHTTP shape. It
 * stores a copy under brilerel.cdn_lte and inserts a local SOCKS outbound tagged RouteTag after
 * the first outbound whose tag matches a fixed text. BuildXrayConfig turns the stored metadata
 * into a standalone config that listens on a local SOCKS port. UseSocksPort points the inserted
 * outbound at that same port and adds direct-route and DNS rules for the gateway host.
 * HasValidMetadata reports whether both parts that Attach added are still present.
 */
using System.Net;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalmeRia.Protocol;

public static class CdnLteProfile
{
    /// <summary>
    /// Tag shared by the inserted local outbound and the stored metadata outbound, which
    /// ValidateOutbound requires to carry it; Attach uses it to refuse a second attach.
    /// </summary>
    public const string RouteTag = "route:DE:LTE";
    /// <summary>
    /// ValidateOutbound requires this host as both the server address and the TLS server name; it
    /// is also resolved at run time and routed direct by UseSocksPort.
    /// </summary>
    private const string Host = "front.cdn-gateway.example";

    /// <summary>
    /// Returns the profile text unchanged when the metadata is blank; otherwise it parses the
    /// profile and returns a new serialization with the metadata stored and the local outbound
    /// inserted.
    /// </summary>
    public static string Attach(string profile, string encodedMetadata)
    {
        if (string.IsNullOrWhiteSpace(encodedMetadata)) return profile;
        // The size limit applies to the Base64 text before decoding, so the decoded JSON is at
        // most about 6 KB.
        if (encodedMetadata.Length > 8192)
            throw new InvalidDataException("CDN LTE metadata is too large.");
        JsonObject metadata;
        try
        {
            // The strict UTF-8 decoder throws on invalid bytes rather than substituting
            // characters, and that error is mapped to invalid metadata below; a JSON root that is
            // not an object fails as well.
            metadata = JsonNode.Parse(new UTF8Encoding(false, true)
                .GetString(Convert.FromBase64String(encodedMetadata))) as JsonObject
                       ?? throw new InvalidDataException("CDN LTE metadata is invalid.");
        }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException or JsonException)
        {
            throw new InvalidDataException("CDN LTE metadata is invalid.", ex);
        }
        // ReadInt gives 0 for a missing or non-integer version, so those cases fail here too.
        if (ReadInt(metadata, "version") != 1 || metadata["outbound"] is not JsonObject outbound)
            throw new InvalidDataException("CDN LTE metadata version is unsupported.");
        ValidateOutbound(outbound);
        if (JsonNode.Parse(profile) is not JsonObject root)
            throw new InvalidDataException("Subscription is invalid.");
        if (root["outbounds"] is not JsonArray outbounds)
            throw new InvalidDataException("Subscription has no outbounds.");
        if (outbounds.OfType<JsonObject>().Any(item => ReadString(item, "tag") == RouteTag))
            throw new InvalidDataException("Subscription already contains the CDN LTE route.");
        // A missing brilerel value, or one that is not an object, is replaced with an empty
        // object.
        if (root["brilerel"] is not JsonObject brilerel)
            root["brilerel"] = brilerel = [];
        if (brilerel.ContainsKey("cdn_lte"))
            throw new InvalidDataException("Subscription already contains CDN LTE metadata.");
        // A JsonNode can have only one parent, and outbound still belongs to the metadata tree, so
        // a clone is stored.
        brilerel["cdn_lte"] = outbound.DeepClone();
        // The array is rebuilt rather than edited in place, with each entry cloned for the same
        // single-parent reason.
        var inserted = new JsonArray();
        var route = false;
        foreach (var entry in outbounds)
        {
            inserted.Add(entry?.DeepClone());
            // Only the first entry whose string tag contains the fixed text, compared
            // case-insensitively, triggers an insert. For example, [A, B(matching, urltest), C]
            // becomes [A, B, local SOCKS, C], and a later matching entry is only copied.
            if (route || entry is not JsonObject item
                || ReadString(item, "tag")?.Contains(
                    "\u0430\u0432\u0442\u043e\u043f\u043e\u0434\u0431\u043e\u0440", StringComparison.OrdinalIgnoreCase) != true)
                continue;
            var type = ReadString(item, "type");
            if (type is not ("urltest" or "selector"))
                throw new InvalidDataException("Automatic route has an unsupported type.");
            // ValidateAttached accepts ports from 1 to 65535, and UseSocksPort overwrites
            // server_port with the real port.
            inserted.Add(new JsonObject
            {
                ["type"] = "socks",
                ["tag"] = RouteTag,
                ["server"] = "127.0.0.1",
                ["server_port"] = 1
            });
            route = true;
        }
        // When nothing matched, the error is thrown before the new array is assigned.
        if (!route) throw new InvalidDataException("Subscription has no automatic route.");
        root["outbounds"] = inserted;
        return root.ToJsonString();
    }

    public static bool HasValidMetadata(string profile)
    {
        try
        {
            return JsonNode.Parse(profile) is JsonObject root
                && root["brilerel"] is JsonObject brilerel
                && brilerel["cdn_lte"] is JsonObject outbound
                && ValidateAttached(root, outbound);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException)
        {
            return false;
        }
    }

    public static string BuildXrayConfig(string profile, int socksPort)
    {
        if (socksPort is < 1 or > 65535)
            throw new InvalidDataException("CDN LTE SOCKS port is invalid.");
        // The clone detaches the outbound from the parsed profile so it can be placed in the new
        // array.
        var outbound = ReadOutbound(profile).DeepClone() as JsonObject
                       ?? throw new InvalidDataException("Invalid outbound");
        // This fixed address stays in use when resolution throws or returns nothing; otherwise the
        // first resolved address is used.
        var address = "203.0.113.4";
        try
        {
            var addresses = Dns.GetHostAddresses(Host);
            if (addresses.Length > 0) address = addresses[0].ToString();
        }
        catch { }
        // Validation guarantees that vnext[0] exists, so its address becomes the resolved IP while
        // tlsSettings.serverName keeps Host.
        if (outbound["settings"] is JsonObject settings
            && settings["vnext"] is JsonArray vnext
            && vnext.Count > 0
            && vnext[0] is JsonObject server)
            server["address"] = address;
        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray("77.88.8.8", "8.8.8.8", "localhost")
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["listen"] = "127.0.0.1",
                ["port"] = socksPort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true }
            }),
            ["outbounds"] = new JsonArray(outbound)
        }.ToJsonString();
    }

    public static string UseSocksPort(string profile, int socksPort)
    {
        if (socksPort is < 1 or > 65535)
            throw new InvalidDataException("CDN LTE SOCKS port is invalid.");
        if (JsonNode.Parse(profile) is not JsonObject root)
            throw new InvalidDataException("Subscription is invalid.");
        if (root["outbounds"] is JsonArray outbounds
            && outbounds.OfType<JsonObject>().FirstOrDefault(item => ReadString(item, "tag") == RouteTag)
            is { } outbound)
        {
            if (ReadString(outbound, "type") != "socks"
                || ReadString(outbound, "server") != "127.0.0.1")
                throw new InvalidDataException("CDN LTE local outbound is invalid.");
            outbound["server_port"] = socksPort;
        }
        else throw new InvalidDataException("Subscription has no local CDN LTE outbound.");
        // The direct rule is added only when route.rules already exists; otherwise this step is
        // skipped without error.
        if (root["route"] is JsonObject route && route["rules"] is JsonArray routeRules)
        {
            // Fixed CIDR entries, plus one /32 entry for each resolved address of Host; if
            // resolution fails, only the fixed list is used.
            var addresses = new JsonArray("203.0.113.0/24", "77.88.8.8/32", "8.8.8.8/32", "1.1.1.1/32");
            try
            {
                foreach (var address in Dns.GetHostAddresses(Host)) addresses.Add($"{address}/32");
            }
            catch { }
            // Index 0 places the rule ahead of all existing rules.
            routeRules.Insert(0, new JsonObject
            {
                ["domain"] = new JsonArray(Host),
                ["domain_suffix"] = new JsonArray(".yccdn.ru", ".cdn-gateway.example"),
                ["ip_cidr"] = addresses,
                ["outbound"] = "direct"
            });
        }
        // Sends lookups for the host and suffixes to the server tagged local-dns, and only when
        // dns.rules already exists.
        if (root["dns"] is JsonObject dns && dns["rules"] is JsonArray dnsRules)
            dnsRules.Insert(0, new JsonObject
            {
                ["domain"] = new JsonArray(Host),
                ["domain_suffix"] = new JsonArray(".yccdn.ru", ".cdn-gateway.example"),
                ["action"] = "route",
                ["server"] = "local-dns"
            });
        return root.ToJsonString();
    }

    /// <summary>
    /// The returned object is still attached to the parsed root, so callers clone it before reusing
    /// it.
    /// </summary>
    private static JsonObject ReadOutbound(string profile)
    {
        if (JsonNode.Parse(profile) is not JsonObject root)
            throw new InvalidDataException("Subscription is invalid.");
        if (root["brilerel"] is not JsonObject brilerel
            || brilerel["cdn_lte"] is not JsonObject outbound)
            throw new InvalidDataException("Subscription has no CDN LTE metadata.");
        ValidateOutbound(outbound);
        return outbound;
    }

    /// <summary>
    /// ValidateOutbound throws on a bad outbound, which HasValidMetadata turns into false.
    /// </summary>
    private static bool ValidateAttached(JsonObject root, JsonObject outbound)
    {
        ValidateOutbound(outbound);
        return root["outbounds"] is JsonArray outbounds && outbounds.OfType<JsonObject>()
            .Any(item => ReadString(item, "tag") == RouteTag
                         && ReadString(item, "type") == "socks"
                         && ReadString(item, "server") == "127.0.0.1"
                         && ReadInt(item, "server_port") is >= 1 and <= 65535);
    }

    /// <summary>
    /// Every condition must hold, and any mismatch gives the same error. There must be exactly one
    /// vnext server with one user, whose id is a hyphenated GUID such as 8-4-4-4-12 hex digits.
    /// alpn must contain both h2 and http/1.1 in any order, and other entries are allowed.
    /// </summary>
    private static void ValidateOutbound(JsonObject outbound)
    {
        if (ReadString(outbound, "tag") == RouteTag
            && ReadString(outbound, "protocol") == "vless"
            && outbound["settings"]?["vnext"] is JsonArray vnext
            && vnext.Count == 1
            && vnext[0] is JsonObject server
            && ReadString(server, "address") == Host
            && ReadInt(server, "port") == 443
            && server["users"] is JsonArray users
            && users.Count == 1
            && users[0] is JsonObject user
            && Guid.TryParseExact(ReadString(user, "id"), "D", out _)
            && ReadString(user, "encryption") == "none"
            && outbound["streamSettings"] is JsonObject stream
            && ReadString(stream, "network") == "xhttp"
            && ReadString(stream, "security") == "tls"
            && stream["tlsSettings"] is JsonObject tls
            && ReadString(tls, "serverName") == Host
            && ReadString(tls, "fingerprint") is "chrome" or "firefox" or "random" or "ios" or "safari"
            && tls["alpn"] is JsonArray alpn
            && alpn.Any(item => ReadString(item) == "h2")
            && alpn.Any(item => ReadString(item) == "http/1.1")
            && stream["xhttpSettings"] is JsonObject xhttp
            && IsValidXhttpPath(ReadString(xhttp, "path"))
            && ReadString(xhttp, "mode") == "packet-up"
            && xhttp["extra"] is JsonObject extra
            && ReadString(extra, "uplinkHTTPMethod") == "GET"
            && ReadString(extra, "uplinkDataPlacement") == "header"
            && ReadString(extra, "uplinkDataKey") == "data"
            && ReadInt(extra, "scMaxEachPostBytes") == 4096
            && ReadInt(extra, "scMinPostsIntervalMs") == 30
            && ReadInt(extra, "serverMaxHeaderBytes") == 32768
            && ReadBool(extra, "noSSEHeader") == true)
            return;
        throw new InvalidDataException("CDN LTE XHTTP metadata is invalid.");
    }

    /// <summary>
    /// For example, "/" fails on length, "/x" passes, and "x/y" fails because it lacks the leading
    /// slash.
    /// </summary>
    private static bool IsValidXhttpPath(string? path) =>
        path is { Length: >= 2 and <= 256 } && path.StartsWith('/');

    /// <summary>
    /// Gives null for a missing key, a JSON null, or any non-string value, such as the number 5.
    /// </summary>
    private static string? ReadString(JsonObject source, string key) =>
        source[key] is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;
    private static string? ReadString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;
    /// <summary>
    /// Gives 0 when the value is missing or not an int; no field checked with it accepts 0.
    /// </summary>
    private static int ReadInt(JsonObject source, string key) =>
        source[key] is JsonValue value && value.TryGetValue<int>(out var result) ? result : 0;
    /// <summary>
    /// Gives null unless the value is a JSON boolean, so a string "true" fails the noSSEHeader
    /// check.
    /// </summary>
    private static bool? ReadBool(JsonObject source, string key) =>
        source[key] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : null;
}

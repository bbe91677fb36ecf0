/*
 * Validates a custom route section embedded in a client profile and turns it into two JSON
 * documents. Each route becomes one VLESS-over-TLS outbound in a separate Xray config, reached
 * through a loopback SOCKS inbound. The profile's outbounds are rewritten so that each route tag
 * points at that local SOCKS port, and selector groups gain the route tags. ReadRoutes is the
 * single parser and checker behind Validate, DescribeTransports and PrepareAsync, so they all
 * accept and reject the same input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DalmeRia.Protocol;

public static class XrayRouteProfile
{
    /// <summary>
    /// Hosts and SNI names must be the fixed domain suffix itself or any chain of DNS labels in
    /// front of it.
    /// </summary>
    private static readonly Regex Domain = new(@"\A(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)*brilerel\.space\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// A tag is "route:", then AUTO or two capital letters, a colon, and a name of 1 to 20
    /// capitals, digits or underscores, e.g. "route:DE:VLESS".
    /// </summary>
    private static readonly Regex RouteTag = new(@"\Aroute:(AUTO|[A-Z]{2}):[A-Z0-9_]{1,20}\z", RegexOptions.CultureInvariant);
    private const string AutoTag = "route:AUTO:VLESS";

    /// <summary>
    /// Only the exceptions matter here; the parsed routes are discarded.
    /// </summary>
    public static void Validate(string profile) => ReadRoutes(JsonNode.Parse(profile)!.AsObject());

    /// <summary>
    /// Maps each route tag to its transport name, e.g. "route:DE:VLESS" to "ws".
    /// </summary>
    public static IReadOnlyDictionary<string, string> DescribeTransports(JsonElement profile)
        => ReadRoutes(JsonObject.Create(profile)!).ToDictionary(route => route.Tag, route => route.Stream["network"]!.GetValue<string>(), StringComparer.Ordinal);

    /// <summary>
    /// Returns null when the profile has no route section or the chosen tag matches no route; a
    /// blank tag, the AUTO tag or any tag containing the selector keyword keeps every route.
    /// </summary>
    public static async Task<Runtime?> PrepareAsync(string profile, Func<string, CancellationToken, Task<IPAddress[]>> resolve, CancellationToken cancellationToken, string? selectedRouteTag = null)
    {
        var root = JsonNode.Parse(profile)!.AsObject();
        var routes = ReadRoutes(root);
        if (routes.Count == 0)
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(selectedRouteTag) && selectedRouteTag != AutoTag && !selectedRouteTag.Contains("автоподбор", StringComparison.OrdinalIgnoreCase))
        {
            routes = routes.Where(route => route.Tag == selectedRouteTag).ToList();
            if (routes.Count == 0)
            {
                return null;
            }
        }
        // Each distinct host is resolved once, in parallel, and the first IPv4 address is kept; a
        // host with no IPv4 address throws and fails the whole call.
        var addresses = (await Task.WhenAll(routes.Select(route => route.Host).Distinct(StringComparer.Ordinal).ToArray()
            .Select(async host => (host, ip: (await resolve(host, cancellationToken).ConfigureAwait(false)).FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? throw new InvalidDataException("Xray endpoint has no IPv4 address.")))).ConfigureAwait(false))
            .ToDictionary(pair => pair.host, pair => pair.ip, StringComparer.Ordinal);
        var source = root["outbounds"]!.AsArray();
        var inbounds = new JsonArray();
        var outbounds = new JsonArray();
        var rules = new JsonArray();
        var listeners = new List<TcpListener>();
        var ports = new List<int>();
        try
        {
            foreach (var route in routes)
            {
                var endpoint = addresses[route.Host];
                // Binding port 0 lets the OS pick a free loopback port, which is read back on the
                // next lines.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                listeners.Add(listener);
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                ports.Add(port);
                // The inbound tag is the route tag with a "local:" prefix, e.g.
                // "local:route:DE:VLESS"; the routing rule below pairs the two.
                var inbound = "local:" + route.Tag;
                inbounds.Add(new JsonObject
                {
                    ["tag"] = inbound,
                    ["listen"] = "127.0.0.1",
                    ["port"] = port,
                    ["protocol"] = "socks",
                    ["settings"] = new JsonObject { ["auth"] = "noauth", ["udp"] = true }
                });
                // The endpoint is the resolved IP, while the TLS server name stays the hostname
                // inside the stream settings.
                outbounds.Add(new JsonObject
                {
                    ["tag"] = route.Tag,
                    ["protocol"] = "vless",
                    ["streamSettings"] = route.Stream,
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray(new JsonObject
                        {
                            ["address"] = endpoint.ToString(),
                            ["port"] = route.Port,
                            ["users"] = new JsonArray(new JsonObject { ["id"] = route.Uuid, ["encryption"] = "none" })
                        })
                    }
                });
                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["inboundTag"] = new JsonArray(inbound),
                    ["outboundTag"] = route.Tag
                });
                // In the profile, the route's outbound becomes a SOCKS client of the local
                // inbound, so its traffic passes through the Xray instance.
                var localOutbound = new JsonObject
                {
                    ["type"] = "socks",
                    ["tag"] = route.Tag,
                    ["server"] = "127.0.0.1",
                    ["server_port"] = port
                };
                // An outbound that already has the route's tag is replaced in place, keeping its
                // position; otherwise the SOCKS entry is appended.
                var existing = source.OfType<JsonObject>().FirstOrDefault(item => Read(item, "tag") == route.Tag);
                if (existing is null)
                {
                    source.Add(localOutbound);
                }
                else
                {
                    source[source.IndexOf(existing)] = localOutbound;
                }
                // Routes whose tag starts with "route:RU:" are kept out of the auto-selection
                // group.
                if (!route.Tag.StartsWith("route:RU:", StringComparison.Ordinal))
                {
                    AddToSelector(source, route.Tag, tag => tag.Contains("автоподбор", StringComparison.OrdinalIgnoreCase));
                }
                if (route.Tag != AutoTag)
                {
                    // Cutting at the last colon gives the country group tag, e.g. "route:DE:VLESS"
                    // gives "route:DE". The AUTO route is skipped because it has no country group.
                    var countryTag = route.Tag[..route.Tag.LastIndexOf(':')];
                    AddToSelector(source, route.Tag, tag => tag == countryTag);
                }
            }
        }
        finally
        {
            // Stopping the listeners frees the ports; only the port numbers are passed on in
            // Runtime.
            foreach (var listener in listeners)
            {
                listener.Stop();
            }
        }
        // When the AUTO route is present, the auto-selection group's member list is replaced
        // outright by all non-RU route tags, and its "default" is removed.
        if (routes.Any(route => route.Tag == AutoTag))
        {
            var auto = source.OfType<JsonObject>().FirstOrDefault(item => Read(item, "tag").Contains("автоподбор", StringComparison.OrdinalIgnoreCase));
            if (auto is not null)
            {
                auto["outbounds"] = new JsonArray(routes.Where(route => !route.Tag.StartsWith("route:RU:", StringComparison.Ordinal)).Select(route => JsonValue.Create(route.Tag)).ToArray());
                auto.Remove("default");
            }
        }
        var xray = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["rules"] = rules }
        };
        // The returned ports follow the order of the routes, one port per route.
        return new Runtime(root.ToJsonString(), xray.ToJsonString(), ports);
    }

    /// <summary>
    /// Appends the route tag to the first outbound whose tag satisfies the predicate and that has
    /// an "outbounds" array. If no such group exists nothing happens, and a tag already listed is
    /// not added twice.
    /// </summary>
    private static void AddToSelector(JsonArray proxies, string routeTag, Func<string, bool> selector)
    {
        var outbounds = proxies.OfType<JsonObject>().FirstOrDefault(item => selector(Read(item, "tag")))?["outbounds"] as JsonArray;
        if (outbounds is not null && !outbounds.Any(member => member?.GetValue<string>() == routeTag))
        {
            outbounds.Add(routeTag);
        }
    }

    /// <summary>
    /// A missing custom section or missing "xray_routes" key gives an empty list. A key that is
    /// present but has the wrong version, a non-object route set or more than 32 routes throws.
    /// </summary>
    private static List<Route> ReadRoutes(JsonObject root)
    {
        var result = new List<Route>();
        if (root["brilerel"] is not JsonObject metadata || !metadata.ContainsKey("xray_routes"))
        {
            return result;
        }
        if (metadata["xray_routes"] is not JsonObject extension || extension["version"]?.GetValue<int>() != 1 || extension["routes"] is not JsonObject routes || routes.Count > 32)
        {
            throw new InvalidDataException("Unsupported Xray routes metadata.");
        }
        foreach (var (tag, node) in routes)
        {
            if (!RouteTag.IsMatch(tag) || node is not JsonObject route || Read(route, "protocol") != "vless")
            {
                throw new InvalidDataException("Invalid Xray route.");
            }
            var host = Read(route, "host");
            var sni = Read(route, "sni");
            var port = route["port"]?.GetValue<int>() ?? 0;
            var uuid = Read(route, "uuid");
            var fingerprint = Read(route, "fingerprint");
            // Port must be 1 to 65535, uuid must be a hyphenated GUID, and fingerprint must be 1
            // to 32 lowercase letters, digits or underscores. ALPN needs 1 to 3 entries, each from
            // h2, http/1.1 and h3.
            if (!Domain.IsMatch(host) || !Domain.IsMatch(sni) || port is < 1 or > 65535 || !Guid.TryParseExact(uuid, "D", out _) || !Regex.IsMatch(fingerprint, @"\A[a-z0-9_]{1,32}\z") || route["alpn"] is not JsonArray alpn || alpn.Count is < 1 or > 3 || alpn.Any(value => value?.GetValue<string>() is not ("h2" or "http/1.1" or "h3")))
            {
                throw new InvalidDataException("Invalid Xray endpoint or TLS settings.");
            }
            var transport = Read(route, "transport");
            // All transports use TLS with the SNI, a copy of the ALPN list and the fingerprint;
            // the copy is needed because a node can have only one parent.
            var stream = new JsonObject
            {
                ["network"] = transport,
                ["security"] = "tls",
                ["tlsSettings"] = new JsonObject { ["serverName"] = sni, ["alpn"] = alpn.DeepClone(), ["fingerprint"] = fingerprint }
            };
            if (transport is "xhttp" or "ws" or "httpupgrade")
            {
                var path = Read(route, "path");
                // Path is 1 to 256 chars, starts with one slash but not two, and contains no
                // whitespace, control characters or '#'.
                if (path.Length is < 1 or > 256 || !path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal) || path.Any(character => char.IsWhiteSpace(character) || char.IsControl(character) || character == '#'))
                {
                    throw new InvalidDataException("Invalid Xray path.");
                }
                var settings = new JsonObject { ["path"] = path, ["host"] = sni };
                if (transport == "xhttp")
                {
                    var mode = Read(route, "mode");
                    if (mode is not ("auto" or "packet-up" or "stream-up" or "stream-one"))
                    {
                        throw new InvalidDataException("Unsupported XHTTP mode.");
                    }
                    settings["mode"] = mode;
                }
                // The settings key is built from the transport name, e.g. "wsSettings" or
                // "xhttpSettings"; tcp needs no extra block.
                stream[transport + "Settings"] = settings;
            }
            else if (transport != "tcp")
            {
                throw new InvalidDataException("Unsupported Xray transport.");
            }
            result.Add(new Route(tag, host, port, uuid, stream));
        }
        return result;
    }

    /// <summary>
    /// Missing fields read as an empty string, which then fails the format checks.
    /// </summary>
    private static string Read(JsonObject node, string field) => node[field]?.GetValue<string>() ?? "";
    /// <summary>
    /// Stream is the finished streamSettings object and is inserted directly into the Xray
    /// outbound.
    /// </summary>
    private sealed record Route(string Tag, string Host, int Port, string Uuid, JsonObject Stream);
    public sealed record Runtime(string Profile, string Xray, IReadOnlyList<int> Ports);
}

/*
 * Reads a subscription profile from the first argument and can attach CDN LTE metadata read from
 * the second. It prints each route's transport, then prepares Xray relays using system DNS and an
 * optional route tag from the third argument. A returned runtime's ports and Xray config are
 * printed, and its rewritten profile replaces the input. The CDN LTE steps then run on whichever
 * profile is current.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalmeRia.Protocol;

// Prepares a subscription the way the client does and prints each result.
const int SocksPort = 10808;
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <subscription.json> [<cdn-lte-metadata.b64>] [<route-tag>]");
    return 1;
}
try
{
    var profile = File.ReadAllText(args[0]);
    // An empty second argument skips attaching, so a route tag can still be given third; Trim
    // drops the file's trailing whitespace.
    if (args.Length > 1 && args[1] != "")
    {
        profile = CdnLteProfile.Attach(profile, File.ReadAllText(args[1]).Trim());
        Console.WriteLine("CDN LTE metadata attached.");
    }
    using (var document = JsonDocument.Parse(profile))
        foreach (var (tag, transport) in XrayRouteProfile.DescribeTransports(document.RootElement))
            Console.WriteLine($"{tag}: {transport}");
    // With no third argument the pick is null, which the tests show relays every route.
    var runtime = await XrayRouteProfile.PrepareAsync(profile, Dns.GetHostAddressesAsync, CancellationToken.None, args.Length > 2 ? args[2] : null);
    if (runtime is null)
        Console.WriteLine("No Xray route applies.");
    else
    {
        Console.WriteLine($"Relay ports: {string.Join(", ", runtime.Ports)}");
        Print("Xray config", runtime.Xray);
        // Later steps must work on the rewritten profile, not the file's text.
        profile = runtime.Profile;
    }
    // BuildXrayConfig throws InvalidDataException without metadata, so it only runs after this
    // check.
    if (CdnLteProfile.HasValidMetadata(profile))
    {
        profile = CdnLteProfile.UseSocksPort(profile, SocksPort);
        Print($"CDN LTE Xray config on SOCKS port {SocksPort}", CdnLteProfile.BuildXrayConfig(profile, SocksPort));
    }
    Print("Profile", profile);
    return 0;
}
catch (InvalidDataException ex)
{
    // Only InvalidDataException is turned into exit code 1; other failures, such as a missing
    // file, propagate.
    Console.Error.WriteLine(ex.Message);
    return 1;
}

static void Print(string title, string json) =>
    Console.WriteLine($"{title}:\n{JsonNode.Parse(json)!.ToJsonString(new JsonSerializerOptions { WriteIndented = true })}");

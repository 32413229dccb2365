/*
 * Turns free-form bypass text into sorted, de-duplicated host names and IP/CIDR prefixes, then
 * turns those into separate IPv4 and IPv6 prefix lists. NormalizeUserLines splits the text and
 * strips bullets, wildcards, schemes, paths and ports through NormalizeUserEntry. It then sends
 * each entry to TryNormalizePrefix or NormalizeDomain. ResolvePrefixesAsync makes explicit
 * prefixes canonical, then resolves each domain over DNS-over-HTTPS with at most six lookups at a
 * time, adding every address as a /32 or /128 host prefix. The shared static DoH client connects
 * through fixed bootstrap addresses instead of the system resolver.
 */
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace ObriNix.Windows.Core.Network;

public static class BypassRuleNormalizer
{
    /// <summary>
    /// With STD3 rules, GetAscii rejects characters other than letters, digits and hyphen, and
    /// NormalizeDomain turns that rejection into a FormatException.
    /// </summary>
    private static readonly IdnMapping Idn = new IdnMapping { UseStd3AsciiRules = true };

    public static BypassRuleSet NormalizeUserLines(string text)
    {
        var domains = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var prefixes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in SplitUserEntries(text))
        {
            var value = NormalizeUserEntry(raw);
            if (value.Length == 0) continue;
            if (TryNormalizePrefix(value, out var prefix))
            {
                prefixes.Add(prefix);
                continue;
            }

            var domain = NormalizeDomain(value);
            domains.Add(domain);
        }

        return new BypassRuleSet(domains.ToArray(), prefixes.ToArray());
    }

    private static IEnumerable<string> SplitUserEntries(string text)
    {
        // Null text yields no entries, and CRLF and lone CR both become newlines before splitting.
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        // The null separator array means "split on whitespace", so "a.com, b.com c.com" yields
        // three pieces.
        foreach (var line in normalized.Split(new[] { '\n', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        foreach (var piece in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            yield return piece;
    }

    private static string NormalizeUserEntry(string raw)
    {
        var value = (raw ?? string.Empty).Trim().Trim('"', '\'');
        if (value.Length == 0 || value is "-" or "•" or "·") return string.Empty;
        while (value.StartsWith("•", StringComparison.Ordinal) || value.StartsWith("·", StringComparison.Ordinal))
            value = value[1..].TrimStart();
        if (value.StartsWith("-", StringComparison.Ordinal) && value.Length > 1 && char.IsWhiteSpace(value[1]))
            value = value[1..].TrimStart();
        if (value.StartsWith("*.", StringComparison.Ordinal)) value = value[2..];
        else if (value.StartsWith(".", StringComparison.Ordinal)) value = value[1..];
        if (TryNormalizePrefix(value, out _)) return value;

        // A scheme-relative "//host/path" needs a scheme before Uri will parse it as absolute.
        if (value.StartsWith("//", StringComparison.Ordinal)) value = "https:" + value;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
             uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            value = uri.Host;
        }
        else
        {
            // Without an http(s) scheme, the text is cut at the first path, query or fragment
            // character, so "example.com:443/x" becomes "example.com:443".
            var separator = value.IndexOfAny(['/', '?', '#']);
            if (separator >= 0) value = value[..separator];
            // A bare IPv6 address such as "::1" parses as an IP and keeps its colons. A host:port
            // value like "example.com:443" is parsed as an http authority to drop the port.
            if (!IPAddress.TryParse(value.Trim('[', ']'), out _) && value.Contains(':') &&
                Uri.TryCreate("http://" + value, UriKind.Absolute, out var authorityUri))
            {
                value = authorityUri.Host;
            }
        }
        // Removes IPv6 brackets and a trailing root dot so the later IP and domain checks see the
        // bare value.
        value = value.Trim().Trim('[', ']').TrimEnd('.');
        if (value.StartsWith("*.", StringComparison.Ordinal)) value = value[2..];
        return value;
    }

    /// <summary>
    /// Only validates and canonicalizes, with no network access, so it returns an already completed
    /// task. Cancellation is checked once before the loop, and any invalid entry throws
    /// FormatException.
    /// </summary>
    public static Task<ResolvedBypassPrefixes> ResolveExplicitPrefixesAsync(
        IEnumerable<string> explicitPrefixes,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var v4 = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var v6 = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefix in explicitPrefixes ?? [])
        {
            if (!TryNormalizePrefix(prefix, out var normalized))
                throw new FormatException("Некорректный IP/CIDR: " + prefix);
            AddPrefix(normalized, v4, v6);
        }
        return Task.FromResult(new ResolvedBypassPrefixes(v4.ToArray(), v6.ToArray()));
    }

    /// <summary>
    /// Explicit prefixes are validated before any lookup, so bad input fails without network
    /// traffic. Each domain is normalized, which throws on invalid names, and de-duplicated
    /// case-insensitively before resolving.
    /// </summary>
    public static async Task<ResolvedBypassPrefixes> ResolvePrefixesAsync(
        IEnumerable<string> domains,
        IEnumerable<string> explicitPrefixes,
        CancellationToken cancellationToken = default)
    {
        var v4 = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var v6 = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefix in explicitPrefixes ?? [])
        {
            if (!TryNormalizePrefix(prefix, out var normalized))
                throw new FormatException("Некорректный IP/CIDR: " + prefix);
            AddPrefix(normalized, v4, v6);
        }

        var normalizedDomains = (domains ?? []).Select(NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Caps concurrent domains at six; each domain issues two DoH queries, so up to twelve
        // requests can be in flight. Release sits in finally so a failed or cancelled lookup does
        // not hold a slot.
        using var gate = new SemaphoreSlim(6, 6);
        foreach (var addresses in await Task.WhenAll(normalizedDomains.Select(async domain =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                return await ResolveDomainViaDohAsync(domain, cancellationToken);
            }
            finally
            {
                gate.Release();
            }
        })))
        foreach (var address in addresses.Distinct())
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
                v4.Add(address + "/32");
            else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                v6.Add(address + "/128");
        }
        return new ResolvedBypassPrefixes(v4.ToArray(), v6.ToArray());
    }

    /// <summary>
    /// The DoH endpoint is dialled through these addresses, tried in order, so reaching it needs no
    /// system DNS.
    /// </summary>
    private static readonly IPAddress[] DohBootstrapAddresses =
    [
        IPAddress.Parse("1.1.1.1"),
        IPAddress.Parse("1.0.0.1")
    ];
    private const string DohEndpoint = "https://cloudflare-dns.com/dns-query";
    private const string DohHost = "cloudflare-dns.com";
    private static readonly JsonSerializerOptions DohJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client shared by all calls, built once with the class's static state.
    /// </summary>
    private static readonly HttpClient DohHttp = CreateDohClient();

    /// <summary>
    /// A and AAAA are queried concurrently and the results merged. The system resolver is used only
    /// when DoH yields no address at all, and its SocketException maps to an empty result;
    /// cancellation still propagates.
    /// </summary>
    private static async Task<IPAddress[]> ResolveDomainViaDohAsync(string domain, CancellationToken cancellationToken)
    {
        // 1 and 28 are the DNS record type codes for A and AAAA, used to filter answers.
        var a = QueryDohTypeAsync(domain, "A", 1, cancellationToken);
        var aaaa = QueryDohTypeAsync(domain, "AAAA", 28, cancellationToken);
        var addresses = (await Task.WhenAll(a, aaaa)).SelectMany(items => items).Distinct().ToArray();
        if (addresses.Length > 0) return addresses;
        try { return await Dns.GetHostAddressesAsync(domain, cancellationToken); }
        catch (SocketException) { return []; }
    }

    private static async Task<IPAddress[]> QueryDohTypeAsync(
        string domain,
        string typeName,
        int typeNumber,
        CancellationToken cancellationToken)
    {
        try
        {
            var url = DohEndpoint + "?name=" + Uri.EscapeDataString(domain) + "&type=" + typeName;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/dns-json"));
            // ResponseHeadersRead lets a non-success status return before any body is read.
            using var response = await DohHttp.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode) return [];
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<DohResponse>(stream, DohJson, cancellationToken);
            // A non-zero Status is a DNS error code such as NXDOMAIN, and it yields no addresses.
            if (payload is null || payload.Status != 0 || payload.Answer is null) return [];
            // Answers can include CNAME records whose data is a name, so only records of the
            // requested type that parse as addresses are kept.
            return payload.Answer
                .Where(answer => answer.Type == typeNumber && IPAddress.TryParse(answer.Data, out _))
                .Select(answer => IPAddress.Parse(answer.Data))
                .ToArray();
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return []; }
        catch (HttpRequestException) { return []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Redirects are off, and both the connect and overall request timeouts are five seconds.
    /// </summary>
    private static HttpClient CreateDohClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            ConnectCallback = async (context, cancellationToken) =>
            {
                // Any host other than the DoH host is refused before a socket is opened.
                if (!string.Equals(context.DnsEndPoint.Host, DohHost, StringComparison.OrdinalIgnoreCase))
                    throw new HttpRequestException("Unexpected DoH host: " + context.DnsEndPoint.Host);
                Exception? lastError = null;
                // Tries each bootstrap address on the requested port and returns the first
                // connection that succeeds. The stream owns the socket, so disposing the
                // connection closes it.
                foreach (var address in DohBootstrapAddresses)
                {
                    var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                    {
                        // Avoid Nagle's 200 ms delayed-send interaction during TLS/HTTP headers.
                        NoDelay = true
                    };
                    try
                    {
                        await socket.ConnectAsync(
                            new IPEndPoint(address, context.DnsEndPoint.Port),
                            cancellationToken);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (SocketException error)
                    {
                        // A failed socket is disposed before the next address is tried, and its
                        // error is kept as the inner exception.
                        socket.Dispose();
                        lastError = error;
                    }
                }
                // QueryDohTypeAsync maps this exception to an empty result.
                throw new HttpRequestException("Unable to connect to the trusted DoH bootstrap addresses", lastError);
            }
        };
        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RENDAREN-Tunnel-Windows/0.8");
        return client;
    }

    /// <summary>
    /// Binds only the response code and answer list; other JSON fields are ignored.
    /// </summary>
    private sealed record DohResponse(
        [property: JsonPropertyName("Status")] int Status,
        [property: JsonPropertyName("Answer")] DohAnswer[]? Answer);

    private sealed record DohAnswer(
        [property: JsonPropertyName("type")] int Type,
        [property: JsonPropertyName("data")] string Data);

    /// <summary>
    /// Returns the lowercase ASCII form, so "Bücher.example." becomes "xn--bcher-kva.example".
    /// Length is checked again after conversion because punycode can lengthen a name. At least two
    /// labels are required, so "localhost" and three-character names like "a.b" throw. Each label
    /// must be 1–63 characters with no leading or trailing hyphen.
    /// </summary>
    public static string NormalizeDomain(string value)
    {
        var cleaned = (value ?? string.Empty).Trim().TrimEnd('.');
        if (cleaned.Length is < 4 or > 253 ||
            cleaned.Contains('/') || cleaned.Contains(':') || cleaned.Contains('*') ||
            cleaned.Any(char.IsWhiteSpace) ||
            IPAddress.TryParse(cleaned, out _))
        {
            throw new FormatException("Некорректный домен: " + value);
        }
        string ascii;
        try { ascii = Idn.GetAscii(cleaned).ToLowerInvariant(); }
        catch (ArgumentException) { throw new FormatException("Некорректный домен: " + value); }
        if (ascii.Length is < 4 or > 253)
            throw new FormatException("Некорректный домен: " + value);
        var labels = ascii.Split('.');
        if (labels.Length < 2 || labels.Any(label =>
                label.Length is < 1 or > 63 ||
                label.StartsWith('-') || label.EndsWith('-') ||
                label.Any(ch => !(ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))))
        {
            throw new FormatException("Некорректный домен: " + value);
        }
        return ascii;
    }

    public static bool TryNormalizePrefix(string value, out string normalized)
    {
        normalized = null!;
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0 || text.Contains(' ')) return false;
        var slash = text.IndexOf('/');
        var addressPart = slash < 0 ? text : text[..slash];
        if (!IPAddress.TryParse(addressPart, out var address)) return false;
        var maxPrefix = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = maxPrefix;
        if (slash >= 0 && (!int.TryParse(text[(slash + 1)..], out prefix) || prefix < 0 || prefix > maxPrefix))
            return false;
        var bytes = address.GetAddressBytes();
        var fullBytes = prefix / 8;
        var remainderBits = prefix % 8;
        // A full-length prefix makes fullBytes equal the byte count, so nothing is masked.
        if (fullBytes < bytes.Length)
        {
            if (remainderBits > 0)
            {
                // Keeps the top remainderBits bits of the boundary byte; 4 bits give the mask
                // 0xF0.
                bytes[fullBytes] &= (byte)(0xFF << (8 - remainderBits));
                fullBytes++;
            }
            for (var i = fullBytes; i < bytes.Length; i++) bytes[i] = 0;
        }
        normalized = new IPAddress(bytes) + "/" + prefix;
        return true;
    }

    /// <summary>
    /// Expects a prefix already normalized by TryNormalizePrefix and reparses only its address part
    /// to choose the IPv4 or IPv6 set.
    /// </summary>
    private static void AddPrefix(string prefix, ISet<string> v4, ISet<string> v6)
    {
        if (!IPAddress.TryParse(prefix.Split('/')[0], out var address))
            throw new FormatException("Некорректный IP/CIDR: " + prefix);
        var isV4 = address.AddressFamily == AddressFamily.InterNetwork;
        (isV4 ? v4 : v6).Add(prefix);
    }
}

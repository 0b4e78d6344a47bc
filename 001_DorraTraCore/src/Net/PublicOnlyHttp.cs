using System.Net;
using System.Net.Sockets;

namespace DorraTra.Core.Net;

/// <summary>
/// 리다이렉트·URL 추출이 임의의 호스트 연결로 이어지는 클라이언트의 SSRF 가드 — <c>SocketsHttpHandler.ConnectCallback</c> 으로
/// 목적지 IP 를 사전 검증한다. 실험 도구가 끌어온 원격 재료가
/// 사용자 코드에 실려오므로, 내부망/메타데이터 서비스로 연결하면 안 된다.
/// 프록시는 쓰지 않는다(<c>UseProxy=false</c>): 프록시 호스트 검증이 곧 목적지 차단을 우회하므로 명시 옵트인 전까지 금지.
/// </summary>
public static class PublicOnlyHttp {
    /// <summary>주소가 비공개/loopback/링크로컬/특수 망인지. <paramref name="allowCarrierGradeNat"/> 로 100.64/10(CGNAT) 허용.
    /// IPv4-매핑 IPv6 는 IPv4 로 접어 같은 규칙을 적용한다(::ffff:127.0.0.1 등).</summary>
    public static bool IsPrivateAddress(IPAddress ip, bool allowCarrierGradeNat = false) {
        ArgumentNullException.ThrowIfNull(ip);
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == AddressFamily.InterNetwork) {
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 0 || b[0] == 10 || b[0] == 127) return true;                 // 0/8, 10/8, 127/8(loopback)
            if (!allowCarrierGradeNat && b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true; // 100.64.0.0/10
            if (b[0] == 169 && b[1] == 254) return true;                             // 169.254/16 link-local(메타데이터 169.254.169.254 포함)
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;               // 172.16/12
            if (b[0] == 192 && b[1] == 168) return true;                             // 192.168/16
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) return true;                  // 192.0.0/24(IETF special)
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) return true;             // 198.18/15(벤치마킹)
            if (b[0] >= 224) return true;                                           // 224/4 멀티캐스트·예약·브로드캐스트
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) {
            byte[] b = ip.GetAddressBytes();
            if (IPAddress.IsLoopback(ip)) return true;                               // ::1
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return true; // fe80::/10, fec0::/10(구 site-local), ff00::/8
            // Masking with 0xFE keeps the top seven bits, so both fc and fd first bytes match the
            // fc00::/7 range.
            if ((b[0] & 0xFE) == 0xFC) return true;                                  // fc00::/7 ULA
            if (ip.Equals(IPAddress.IPv6None) || ip.Equals(IPAddress.IPv6Any)) return true; // :: 무지정/미정지
            return false;
        }
        // Any family other than IPv4 or IPv6 counts as private, so an unknown kind of address is
        // refused rather than allowed.
        return true; // 알 수 없는 주소 패밀리 → 보수적으로 차단
    }

    /// <summary>호스트 이름이 로컬/내부용 이름이거나 비공개 주소의 IP 리터럴인지 — DNS 조회 없이 이름만으로 판정한다.
    /// 비었거나 공백뿐인 호스트는 비공개로 본다.</summary>
    public static bool IsPrivateHost(string? host, bool allowCarrierGradeNat = false) {
        // A null, empty or whitespace host counts as private, so callers refuse it instead of
        // trying to connect.
        if (string.IsNullOrWhiteSpace(host)) return true;
        // A trailing dot is trimmed so "localhost." and "x.internal." match the suffix checks
        // below.
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal)
            || host.EndsWith(".local", StringComparison.Ordinal) || host.EndsWith(".internal", StringComparison.Ordinal)) {
            return true;
        }
        // This only checks the name; a hostname that resolves to a private address is caught at
        // connect time, not here.
        return IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? literal) && IsPrivateAddress(literal, allowCarrierGradeNat);
    }

    /// <summary>createClient 팩토리용 핸들러 — AllowAutoRedirect + 해석된 목적지 중 공개 주소로만 연결하는 콜백.
    /// 프록시는 쓰지 않는다(UseProxy=false).</summary>
    /// <param name="maxRedirects">최대 리다이렉트 횟수(기본 5).</param>
    /// <param name="pooledConnectionLifetime">연결 수명(null 이면 5분 — DNS 변경 반영을 위해 짧게).</param>
    public static SocketsHttpHandler CreateHandler(int maxRedirects = 5, TimeSpan? pooledConnectionLifetime = null, bool allowCarrierGradeNat = false)
        => new() {
            AllowAutoRedirect = maxRedirects > 0,
            MaxAutomaticRedirections = Math.Max(1, maxRedirects),
            PooledConnectionLifetime = pooledConnectionLifetime ?? TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
            UseProxy = false,
            ConnectCallback = (ctx, ct) => ConnectCoreAsync(ctx, allowCarrierGradeNat, ct),
        };

    /// <summary>ConnectCallback 본체 — 공개 주소만 해석해 순서대로 시도하고 NoDelay 소켓 스트림을 돌려준다.</summary>
    public static ValueTask<Stream> ConnectPublicOnlyAsync(SocketsHttpConnectionContext context, CancellationToken ct)
        => ConnectCoreAsync(context, allowCarrierGradeNat: false, ct);

    private static async ValueTask<Stream> ConnectCoreAsync(SocketsHttpConnectionContext context, bool allowCarrierGradeNat, CancellationToken ct) {
        ArgumentNullException.ThrowIfNull(context);
        string host = context.DnsEndPoint.Host;
        // An IP literal is used as is with no DNS lookup. Brackets are stripped so an IPv6 host
        // such as "[::1]" parses and is checked like any other address.
        IPAddress[] addresses = IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // Filtering each resolved address, rather than the name, means a public name that resolves
        // to an internal IP is still refused. Mixed results connect only through the public
        // subset.
        IPAddress[] publicAddresses = addresses.Where(a => !IsPrivateAddress(a, allowCarrierGradeNat)).ToArray();
        if (publicAddresses.Length == 0)
            throw new HttpRequestException($"private/local address refused: {host} → {string.Join(", ", addresses.Select(a => a.ToString()))}");

        // 소켓 단위 NoDelay(소켓별 TCP_NODELAY).
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try {
            // The socket connects only to addresses that passed the filter, so the check and the
            // connect use the same set, with no second lookup in between that could return
            // different addresses.
            await socket.ConnectAsync(publicAddresses, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        } catch {
            socket.Dispose();
            throw;
        }
    }
}

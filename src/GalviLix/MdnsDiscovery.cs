/*
 * Finds GalviLix controllers on the local networks with multicast DNS. Discover starts one QueryOn
 * per up, non-loopback IPv4 address; each sends a PTR query for _http._tcp.local from that
 * address, sends it again shortly after, and parses every reply until the timeout or cancellation.
 * Parse joins PTR, SRV, TXT and A records from a single packet to decide whether an instance is a
 * GalviLix device and builds its URL. All queries write into one dictionary under a lock, and
 * Discover returns its distinct URLs.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace GalviLix;

/// mDNS: o controlador anuncia `_http._tcp.local`.
public static class MdnsDiscovery
{
    private static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");
    private const int MdnsPort = 5353;
    private const string Service = "_http._tcp.local";

    /// Manda a pergunta DNS-SD em cada rede local e recolhe as respostas durante o prazo.
    public static async Task<List<string>> Discover(TimeSpan timeout, CancellationToken ct)
    {
        // Keyed by SRV target host in any letter case, so a device answering on several
        // interfaces, or answering twice, is stored once and its latest URL wins.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tasks = new List<Task>();
        foreach (IPAddress addr in LocalIPv4Addresses())
        {
            tasks.Add(QueryOn(addr, timeout, found, ct));
        }
        // Errors are swallowed so that whatever was found before a failure is still returned.
        try { await Task.WhenAll(tasks); } catch { }
        // Distinct is needed because two host names can resolve to the same URL.
        return found.Values.Distinct().ToList();
    }

    private static IEnumerable<IPAddress> LocalIPv4Addresses()
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down and loopback interfaces are skipped; only IPv4 addresses
            // are used, matching the IPv4 multicast group.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
            {
                if (u.Address.AddressFamily == AddressFamily.InterNetwork) yield return u.Address;
            }
        }
    }

    private static async Task QueryOn(IPAddress local, TimeSpan timeout,
                                      Dictionary<string, string> found, CancellationToken ct)
    {
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            // The socket is bound to this interface's address on an ephemeral port and sends
            // multicast out of that interface only. Because the source port is not 5353, the mDNS
            // standard has responders reply directly to this socket.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(local, 0));
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);

            byte[] query = BuildPtrQuery(Service);
            await udp.SendAsync(query, query.Length, new IPEndPoint(MdnsGroup, MdnsPort));
            // A second copy of the query goes out after 400 ms; any error, including cancellation,
            // is ignored.
            _ = Task.Run(async () => { try { await Task.Delay(400, ct); await udp.SendAsync(query, query.Length, new IPEndPoint(MdnsGroup, MdnsPort)); } catch { } }, ct);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the receive loop on the caller's cancellation or after the
            // timeout, whichever comes first; the cancelled ReceiveAsync throws and the loop
            // breaks.
            cts.CancelAfter(timeout);
            while (!cts.IsCancellationRequested)
            {
                UdpReceiveResult res;
                try { res = await udp.ReceiveAsync(cts.Token); }
                catch { break; }
                // A packet that fails to parse is skipped and listening goes on.
                try { Parse(res.Buffer, found); } catch { }
            }
        }
        catch { }
        finally { udp?.Dispose(); }
    }

    // ----- construcao da pergunta DNS -----

    private static byte[] BuildPtrQuery(string name)
    {
        using var s = new MemoryStream();
        // A twelve-byte header whose bytes 4 and 5, read back by Parse as the question count, give
        // one question.
        s.Write(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        // Each label is written as a length byte followed by its text, so _http._tcp.local becomes
        // 5 _http 4 _tcp 5 local and then the closing zero.
        foreach (string label in name.Split('.'))
        {
            byte[] b = Encoding.ASCII.GetBytes(label);
            s.WriteByte((byte)b.Length);
            s.Write(b);
        }
        s.WriteByte(0);
        s.Write(new byte[] { 0, 12, 0, 1 });   // PTR, IN
        return s.ToArray();
    }

    // ----- interpretacao da resposta -----

    private sealed class Rec
    {
        public string Name = "";
        public ushort Type;
        public byte[] Data = Array.Empty<byte>();
        public int DataOffset;        // posicao real no pacote, para compressao dentro dos RDATA
    }

    private static void Parse(byte[] p, Dictionary<string, string> found)
    {
        // A packet shorter than the header is ignored; the four counts are big-endian 16-bit
        // values.
        if (p.Length < 12) return;
        int qd = (p[4] << 8) | p[5], an = (p[6] << 8) | p[7], ns = (p[8] << 8) | p[9], ar = (p[10] << 8) | p[11];
        int off = 12;
        // Each question is skipped as its name plus four bytes of type and class.
        for (int i = 0; i < qd; i++) { ReadName(p, ref off); off += 4; }

        var records = new List<Rec>();
        // Answer, authority and additional records are collected into one list, because SRV, TXT
        // and A records may arrive in any of those sections.
        for (int i = 0; i < an + ns + ar; i++)
        {
            string name = ReadName(p, ref off);
            // Each record has a ten-byte fixed part: the type is in its first two bytes and the
            // data length in its last two. A truncated record stops parsing and keeps what was
            // read so far.
            if (off + 10 > p.Length) break;
            ushort type = (ushort)((p[off] << 8) | p[off + 1]);
            int rdLen = (p[off + 8] << 8) | p[off + 9];
            off += 10;
            if (off + rdLen > p.Length) break;
            records.Add(new Rec { Name = name, Type = type, Data = p.AsSpan(off, rdLen).ToArray(), DataOffset = off });
            off += rdLen;
        }

        // The data of each PTR record for the service is an instance name; it is read at
        // DataOffset in the full packet so that compression pointers resolve.
        foreach (string inst in records.Where(r => r.Type == 12 && r.Name.Equals(Service, StringComparison.OrdinalIgnoreCase))
                                       .Select(r => { int o = r.DataOffset; return ReadName(p, ref o); }).ToList())
        {
            Rec? srv = records.FirstOrDefault(r => r.Type == 33 && r.Name.Equals(inst, StringComparison.OrdinalIgnoreCase));
            if (srv == null) continue;
            // In SRV data the port sits in bytes 4 and 5 and the target name starts at byte 6.
            int o2 = srv.DataOffset + 6;
            int port = (srv.Data[4] << 8) | srv.Data[5];
            string target = ReadName(p, ref o2);
            Rec? txt = records.FirstOrDefault(r => r.Type == 16 && r.Name.Equals(inst, StringComparison.OrdinalIgnoreCase));
            string txtText = txt == null ? "" : ParseTxt(txt.Data);
            // An instance counts if its TXT text has product=GALVILIX or if its instance or target
            // name starts with galvilix.
            bool isGalvilix = txtText.Contains("product=GALVILIX", StringComparison.OrdinalIgnoreCase) ||
                            (txtText.Contains("id=", StringComparison.OrdinalIgnoreCase) && inst.StartsWith("galvilix", StringComparison.OrdinalIgnoreCase)) ||
                            inst.StartsWith("galvilix", StringComparison.OrdinalIgnoreCase) ||
                            target.StartsWith("galvilix", StringComparison.OrdinalIgnoreCase);
            if (!isGalvilix) continue;
            // The address must come from a four-byte A record whose name equals the SRV target.
            Rec? a = records.FirstOrDefault(r => r.Type == 1 && r.Name.Equals(target, StringComparison.OrdinalIgnoreCase) && r.Data.Length == 4);
            if (a == null) continue;
            string ip = new IPAddress(a.Data).ToString();
            string url = port == 80 ? $"http://{ip}" : $"http://{ip}:{port}";
            // The lock is needed because the QueryOn tasks share the dictionary.
            lock (found) found[target] = url;
        }
    }

    /// <summary>
    /// TXT data is a series of length-prefixed strings; they are joined with a space after each, so
    /// [4 'i' 'd' '=' '7'] gives "id=7 ". A length running past the end stops the loop.
    /// </summary>
    private static string ParseTxt(byte[] d)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < d.Length)
        {
            byte len = d[i++];
            if (i + len > d.Length) break;
            sb.Append(Encoding.UTF8.GetString(d, i, len)).Append(' ');
            i += len;
        }
        return sb.ToString();
    }

    private static string ReadName(byte[] p, ref int off)
    {
        var sb = new StringBuilder();
        bool jumped = false;
        int retOff = off, guard = 0;
        // The guard caps the loop at 64 steps, so compression pointers that point at each other
        // cannot loop forever.
        while (off < p.Length && guard++ < 64)
        {
            byte len = p[off];
            if (len == 0) { off++; break; }
            // A length byte with its top two bits set is a compression pointer whose 14-bit value
            // is an offset into the packet.
            if ((len & 0xC0) == 0xC0)
            {
                int ptr = ((len & 0x3F) << 8) | p[off + 1];
                // Only the first pointer records the return position, so the caller's offset ends
                // two bytes after that pointer rather than after the name it pointed to.
                if (!jumped) retOff = off + 2;
                jumped = true;
                off = ptr;
            }
            else
            {
                off++;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.UTF8.GetString(p, off, len));
                off += len;
            }
        }
        if (jumped) off = retOff;
        return sb.ToString();
    }
}

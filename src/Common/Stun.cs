/*
 * Sends one STUN Binding request and reads one reply within the timeout, returning the mapped IPv4
 * endpoint, or null on timeout, error or a reply that does not match. The socket's previous
 * timeout is restored.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace GarteDor.Common
{
    // Requête Binding STUN (RFC 5389) : l'adresse publique du socket (XOR-MAPPED-ADDRESS IPv4), ou null.
    public static class Stun
    {
        public static IPEndPoint Query(UdpClient udp, string host, int port, int timeoutMs)
        {
            int old = udp.Client.ReceiveTimeout;
            try
            {
                var req = new byte[20];
                new Random().NextBytes(req);
                new byte[] { 0, 1, 0, 0, 0x21, 0x12, 0xA4, 0x42 }.CopyTo(req, 0); // Binding, longueur 0, cookie
                udp.Client.ReceiveTimeout = timeoutMs;
                udp.Send(req, 20, host, port);
                IPEndPoint from = null;
                var r = udp.Receive(ref from);
                // The reply must be a Binding success (type 0x0101) carrying the same cookie and
                // transaction ID as the request.
                if (r[0] != 1 || r[1] != 1 || !r.Skip(4).Take(16).SequenceEqual(req.Skip(4))) return null;
                // Each step skips a 4-byte attribute header plus its value padded to 4 bytes, so
                // length 5 advances 12. Port is XORed with 0x2112 and the address with the cookie
                // bytes.
                for (int i = 20; i + 12 <= r.Length; i += 4 + ((r[i + 2] << 8 | r[i + 3]) + 3 & ~3))
                    if (r[i] == 0 && r[i + 1] == 0x20 && r[i + 5] == 1)
                        return new IPEndPoint(new IPAddress(r.Skip(i + 8).Take(4).Select((b, j) => (byte)(b ^ req[4 + j])).ToArray()), (r[i + 6] << 8 | r[i + 7]) ^ 0x2112);
                return null;
            }
            catch { return null; }
            finally { udp.Client.ReceiveTimeout = old; }
        }
    }
}

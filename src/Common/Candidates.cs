using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace GarteDor.Common
{
    // Candidats "ip:port" pour le hole-punch : chaque IPv4 locale hors bouclage, puis l'adresse publique vue par STUN.
    public static class Candidates
    {
        public static List<string> Build(int port, IPEndPoint pub)
        {
            var l = new List<string>();
            try { l = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a + ":" + port).ToList(); } catch { }
            if (pub != null && !l.Contains(pub.ToString())) l.Add(pub.ToString());
            return l;
        }

        // null sauf pour "ip:port" écrit en entier
        public static IPEndPoint Parse(string s)
        {
            int i = s == null ? -1 : s.LastIndexOf(':'), port; IPAddress a;
            if (i < 1 || !IPAddress.TryParse(s.Substring(0, i), out a) || !int.TryParse(s.Substring(i + 1), out port) || port < 1 || port > 65535) return null;
            var ep = new IPEndPoint(a, port);
            return ep.ToString() == s ? ep : null;
        }
    }
}

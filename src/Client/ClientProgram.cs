/*
 * Starts a remote-viewer client: options come from "--key value" arguments and from the query of a
 * custom-scheme link, and the user is prompted for a room if none is given. It then connects one
 * UDP socket to the viewer window, the audio player and a lazily created H.264 decoder. STUN
 * learns the public endpoint, and the signaling channel swaps endpoint candidates with the peer.
 * The first candidates received start a single hole-punch attempt. Input and fps/loss stats go
 * back over the link only once it is connected, and everything is disposed after the window
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GarteDor.Common;

namespace GarteDor.Client
{
    internal static class ClientProgram
    {
        const string VERSION = "1.0.5";
        static UdpLink _link;
        static IPEndPoint _public;
        /// <summary>
        /// 0/1 flag set with Interlocked.Exchange, so only the first endpoint message that carries
        /// candidates starts a hole-punch thread.
        /// </summary>
        static int _punchStarted;
        static ViewerForm _form;
        static H264Decoder _dec;
        /// <summary>
        /// Guards the lazy creation of _dec in OnH264 and its disposal at exit.
        /// </summary>
        static readonly object _decLock = new object();

        [STAThread]
        static void Main(string[] args)
        {
            var opts = ParseArgs(args);
            string room = Get(opts, "room", null);
            string signaling = Get(opts, "signaling", "signal.example");
            string password = Get(opts, "password", null);

            // Lien cliquable : riloposrdp://...?room=XXXX&password=1234&signaling=host
            foreach (var a in args)
                if (a.StartsWith("riloposrdp://", StringComparison.OrdinalIgnoreCase))
                {
                    var q = ParseQuery(a);
                    string v;
                    if (q.TryGetValue("room", out v)) room = v;
                    if (q.TryGetValue("password", out v)) password = v;
                    if (q.TryGetValue("signaling", out v)) signaling = v.Replace("wss://", "").Replace("https://", "").TrimEnd('/');
                }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            new Thread(() => Updater.AutoUpdate("rilopos-rdp-client", VERSION, null)) { IsBackground = true }.Start();

            if (string.IsNullOrEmpty(room)) room = PromptForm.Ask();
            // An empty or cancelled prompt exits before any socket is opened.
            if (string.IsNullOrEmpty(room)) return;
            // Uppercased before SetSecret, so "ab12" and "AB12" give the same room name and,
            // without a password, the same secret.
            room = room.ToUpperInvariant();

            _form = new ViewerForm { Text = "ZalreVanPOS RDP — salle " + room };

            // Port 0 lets the OS pick; the same socket serves STUN and the link, so the
            // STUN-mapped public port belongs to the link.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            _link = new UdpLink(udp);
            // The room name doubles as the secret when no password is given.
            _link.SetSecret(string.IsNullOrEmpty(password) ? room : password);
            var player = new AudioPlayer();
            player.Start();

            _link.OnVideo = m => _form.ApplyFrame(m);
            _link.OnAudio = m => player.Play(m);
            _link.OnH264 = m => OnH264(m);
            _link.OnConnected = () => _form.SetStatus("");
            _link.OnLog = s => _form.SetStatus(s);

            _form.OnInput = ev => { if (_link.Connected) _link.SendData(Frame.InData, ev.Encode()); };

            // adaptation : remonte fps/pertes reçus vers le serveur
            _form.OnStats = (fps, loss) =>
            {
                if (!_link.Connected) return;
                var b = new byte[3];
                // fps is sent as a big-endian 16-bit value and loss is capped at 100, e.g. fps
                // 300, loss 250 gives 01 2C 64.
                b[0] = (byte)(fps >> 8); b[1] = (byte)fps; b[2] = (byte)Math.Min(100, loss);
                _link.SendData(Frame.Stats, b);
            };

            // Queried before _link.Start, while the socket is not yet read by the link.
            _public = Stun.Query(udp, Get(opts, "stun", "stun.l.google.com"), 19302, 3000);
            _link.Start();

            var sig = new Signaling(signaling, room, "guest", 443);
            sig.OnLog = s => _form.SetStatus(s);
            sig.OnPeerJoined = () => SendEndpoint(sig);
            sig.OnMessage = m => OnSignal(m);
            sig.Start();

            // Sends candidates once after 800 ms, independently of any peer-joined event.
            new Thread(() => { Thread.Sleep(800); SendEndpoint(sig); }) { IsBackground = true }.Start();

            // Blocks until the window closes; cleanup follows.
            Application.Run(_form);
            sig.Dispose();
            _link.Dispose();
            player.Dispose();
            lock (_decLock) { if (_dec != null) _dec.Dispose(); }
        }

        static void OnH264(byte[] msg)
        {
            if (msg == null || msg.Length < 4) return;
            // The first 4 bytes are big-endian width and height, e.g. 07 80 04 38 gives 1920x1080;
            // the rest is Annex-B data.
            int w = (msg[0] << 8) | msg[1], h = (msg[2] << 8) | msg[3];
            H264Decoder d;
            lock (_decLock)
            {
                if (_dec == null)
                {
                    var nd = new H264Decoder();
                    nd.OnFrameBgr = (ww, hh, bgr) => _form.ShowRaw(ww, hh, bgr);
                    // On failure _dec stays null, so the next message tries again.
                    if (!nd.Start(w, h, Ffmpeg.Path())) return;
                    _dec = nd;
                }
                d = _dec;
            }
            // Feed runs outside the lock; dimensions are read only when the decoder is created.
            d.Feed(msg, 4, msg.Length - 4);
        }

        static void OnSignal(Dictionary<string, object> m)
        {
            if (Json.Str(m, "type") != "endpoint") return;
            int n = 0;
            object candsObj;
            if (m.TryGetValue("cands", out candsObj) && candsObj is IEnumerable)
            {
                foreach (var o in (IEnumerable)candsObj)
                {
                    // Null or unparseable entries are skipped and not counted.
                    var ep = Candidates.Parse(o == null ? null : o.ToString());
                    if (ep != null) { _link.AddCandidate(ep); n++; }
                }
            }
            _form.SetStatus("candidats serveur reçus (" + n + ") → hole-punch…");
            if (n > 0 && Interlocked.Exchange(ref _punchStarted, 1) == 0)
                new Thread(() => { if (!_link.HolePunch(25000)) _form.SetStatus("hole-punch échec (NAT symétrique ? besoin TURN)"); }) { IsBackground = true }.Start();
        }

        // Envoie tous mes candidats et la capacité H.264
        static void SendEndpoint(Signaling sig)
        {
            // Candidates combine the link socket's local port with the STUN result; send errors
            // are swallowed, leaving later calls to retry.
            var cands = Candidates.Build(((IPEndPoint)_link.Socket.Client.LocalEndPoint).Port, _public);
            if (cands.Count == 0) return;
            try { sig.Send(new { type = "endpoint", cands = cands.ToArray(), h264 = Ffmpeg.Available }); } catch { }
        }

        static Dictionary<string, string> ParseQuery(string url)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // "riloposrdp://host/path?a=b&c=d" OU "scheme?..." : on coupe sur le premier '?'
            int q = url.IndexOf('?');
            // A link without '?' yields no values, leaving the arguments unchanged.
            if (q < 0) return d;
            foreach (var kv in url.Substring(q + 1).Split('&'))
            {
                int e = kv.IndexOf('=');
                // e > 0 skips pairs with no '=' or an empty key; later duplicates win, and values
                // are URL-decoded, e.g. "password=a%20b" gives "a b".
                if (e > 0) d[Uri.UnescapeDataString(kv.Substring(0, e))] = Uri.UnescapeDataString(kv.Substring(e + 1));
            }
            return d;
        }
        static Dictionary<string, string> ParseArgs(string[] args)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--"))
                {
                    var k = args[i].Substring(2);
                    // A flag not followed by a value gets "true", e.g. "--room AB12 --x" gives
                    // room=AB12, x=true; keys here are case-sensitive, unlike the query keys.
                    string v = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "true";
                    d[k] = v;
                }
            return d;
        }
        static string Get(Dictionary<string, string> d, string k, string def)
        {
            string v; return d.TryGetValue(k, out v) ? v : def;
        }
    }
}

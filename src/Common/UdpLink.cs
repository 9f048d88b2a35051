/*
 * Carries HMAC-tagged datagrams to one peer over a UDP socket. Start, Send and the receive loop
 * all need the key, so SetSecret must come first. HolePunch keeps probing candidates while the
 * receive thread answers probes; each verified probe makes its sender the peer, the first one
 * raising OnConnected, and SendData goes only to that peer. Verified video, audio and H.264
 * payloads reach their callbacks on the receive thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GarteDor.Common
{
    // Lien UDP avec l'hôte, un message par datagramme : [type][données][8 premiers octets du HMAC-SHA256].
    public sealed class UdpLink : IDisposable
    {
        public readonly UdpClient Socket;
        public Action<byte[]> OnVideo, OnAudio, OnH264;
        public Action OnConnected;
        public Action<string> OnLog;
        readonly List<IPEndPoint> _cands = new List<IPEndPoint>();
        volatile IPEndPoint _peer;
        volatile bool _stop;
        byte[] _key;

        public UdpLink(UdpClient udp) { Socket = udp; }
        public bool Connected { get { return _peer != null; } }
        /// <summary>
        /// Same secret text on both ends gives the same 32-byte SHA-256 key.
        /// </summary>
        public void SetSecret(string secret) { _key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(secret)); }
        public void AddCandidate(IPEndPoint ep) { lock (_cands) _cands.Add(ep); }
        public void SendData(Frame kind, byte[] payload) { var p = _peer; if (p != null) Send(kind, payload, p); }
        public void Start() { new Thread(Receive) { IsBackground = true }.Start(); }
        public void Dispose() { _stop = true; Socket.Close(); }

        byte[] Tag(byte[] d, int n) { return new HMACSHA256(_key).ComputeHash(d, 0, n).Take(8).ToArray(); }

        void Send(Frame kind, byte[] payload, IPEndPoint to)
        {
            var d = new[] { (byte)kind }.Concat(payload).ToArray();
            try { Socket.Send(d.Concat(Tag(d, d.Length)).ToArray(), d.Length + 8, to); } catch { }
        }

        // sonde chaque candidat toutes les 200 ms
        public bool HolePunch(int ms)
        {
            // Rounds run every 200 ms, so 3000 ms allows about 15, and stop early once the receive
            // thread sets the peer or Dispose runs.
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); !Connected && !_stop && DateTime.UtcNow < end; Thread.Sleep(200))
                lock (_cands) foreach (var ep in _cands) Send(Frame.Punch, new byte[0], ep);
            return Connected;
        }

        void Receive()
        {
            for (IPEndPoint from = null; !_stop;)
            {
                byte[] d;
                // A socket error skips to the next datagram; closing the socket in Dispose ends
                // the thread.
                try { d = Socket.Receive(ref from); } catch (SocketException) { continue; } catch (ObjectDisposedException) { return; }
                // n is the payload length without the kind byte and the 8-byte tag: a 10-byte
                // datagram has n = 1, and anything under 9 bytes gives n < 0 and is rejected.
                int n = d.Length - 9;
                var kind = (Frame)d.FirstOrDefault();
                if (n < 0 || !Tag(d, n + 1).SequenceEqual(d.Skip(n + 1))) OnLog?.Invoke("datagramme rejeté de " + from + " (mot de passe différent ?)");
                else if (kind == Frame.Punch)
                {
                    // sonde vide : réponse d'un octet 0, jamais renvoyée ; l'émetteur devient le pair
                    if (n == 0) Send(Frame.Punch, new byte[1], from);
                    bool first = _peer == null;
                    _peer = from;
                    if (first) OnConnected?.Invoke();
                }
                else (kind == Frame.Video ? OnVideo : kind == Frame.Audio ? OnAudio : kind == Frame.H264 ? OnH264 : null)?.Invoke(d.Skip(1).Take(n).ToArray());
            }
        }
    }
}

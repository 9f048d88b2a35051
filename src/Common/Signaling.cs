/*
 * Keeps one WebSocket session with the signaling server on a background thread launched by Start.
 * Each received text is parsed as JSON: type peer-joined raises OnPeerJoined, and every other
 * message goes to OnMessage, while progress and errors go to OnLog. Dispose cancels the token, so
 * the failure it causes in a pending receive is not logged.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace GarteDor.Common
{
    // WebSocket wss://hôte:port/?room=..&role=.., un texte JSON par message
    public sealed class Signaling : IDisposable
    {
        public Action<string> OnLog;
        public Action OnPeerJoined;
        public Action<Dictionary<string, object>> OnMessage;
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly Uri _uri;

        public Signaling(string host, string room, string role, int port)
        {
            _uri = new Uri("wss://" + host + ":" + port + "/?room=" + Uri.EscapeDataString(room) + "&role=" + role);
        }

        public void Start() { new Thread(Run) { IsBackground = true }.Start(); }

        void Run()
        {
            try
            {
                _ws.ConnectAsync(_uri, _cts.Token).Wait();
                OnLog?.Invoke("signalisation connectée, en attente de l'hôte…");
                var buf = new byte[65536];
                // Each receive fills at most 64 KiB and is decoded as one whole JSON text; the
                // loop ends on a close frame from the server.
                for (WebSocketReceiveResult r; (r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).Result).MessageType != WebSocketMessageType.Close;)
                {
                    var m = Json.Parse(Encoding.UTF8.GetString(buf, 0, r.Count));
                    if (Json.Str(m, "type") == "peer-joined") OnPeerJoined?.Invoke(); else OnMessage?.Invoke(m);
                }
                OnLog?.Invoke("signalisation fermée");
            }
            catch (Exception e) { if (!_cts.IsCancellationRequested) OnLog?.Invoke("signalisation : " + e.GetBaseException().Message); }
        }

        public void Send(object o)
        {
            var b = Encoding.UTF8.GetBytes(Json.Write(o));
            // The lock lets callers on several threads send one at a time, since ClientWebSocket
            // allows only one outstanding send; Wait blocks until the text is sent, and a send
            // failure reaches the caller.
            lock (_ws) _ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, _cts.Token).Wait();
        }

        public void Dispose() { _cts.Cancel(); _ws.Dispose(); }
    }
}

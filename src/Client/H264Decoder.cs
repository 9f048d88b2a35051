/*
 * Runs ffmpeg as a streaming decoder. Feed writes Annex-B chunks to its stdin, while one thread
 * cuts stdout into fixed w*h*3 BGR frames for OnFrameBgr and another drains stderr. Start must
 * come before Feed, and a failed write restarts the process with the same settings unless
 * disposing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GarteDor.Client
{
    // Décodeur H.264 via ffmpeg : reçoit Annex-B H.264 sur stdin, sort des images BGR brutes (taille fixe de l'écran).
    public sealed class H264Decoder : IDisposable
    {
        public Action<int, int, byte[]> OnFrameBgr; // (w, h, bgr)

        Process _p;
        Stream _in;
        Thread _rd;
        volatile bool _stop;
        int _w, _h;
        string _ff;

        public bool Start(int w, int h, string ffmpeg)
        {
            // Frame size must fit an int, since ReadLoop allocates w*h*3 bytes; 1920x1080 gives
            // 6,220,800.
            if (w <= 0 || h <= 0 || (long)w * h * 3 > int.MaxValue) return false;
            _w = w; _h = h; _ff = ffmpeg;
            try
            {
                // -probesize réduit + flags low_delay => moins de latence en décodage streaming
                _p = Process.Start(new ProcessStartInfo(ffmpeg, "-hide_banner -loglevel error -probesize 32 -flags low_delay -f h264 -i pipe:0 -f rawvideo -pix_fmt bgr24 pipe:1")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true
                });
                _in = _p.StandardInput.BaseStream;
                _rd = new Thread(ReadLoop) { IsBackground = true, Name = "h264-dec-out" };
                _rd.Start();
                // Draining stderr keeps ffmpeg from blocking on a full pipe.
                new Thread(() => { try { _p.StandardError.ReadToEnd(); } catch { } }) { IsBackground = true }.Start();
                return true;
            }
            catch { return false; }
        }

        // alimente avec une frame H.264 Annex-B (telle que reçue du serveur)
        public void Feed(byte[] h264, int off, int len)
        {
            // Dispose sets _stop, so it is cleared before Start; otherwise the new ReadLoop would
            // exit at once.
            try { _in.Write(h264, off, len); _in.Flush(); } catch { if (!_stop) { Dispose(); _stop = false; Start(_w, _h, _ff); } }
        }

        void ReadLoop()
        {
            int frameBytes = _w * _h * 3;
            int fill = 0;
            try
            {
                var acc = new byte[frameBytes];
                var so = _p.StandardOutput.BaseStream;
                var buf = new byte[64 * 1024];
                int n;
                while (!_stop && (n = so.Read(buf, 0, buf.Length)) > 0)
                {
                    int i = 0;
                    // One read can finish a frame and start the next, e.g. frame 100, fill 90, n
                    // 30: 10 bytes complete a frame, then 20 begin the next.
                    while (i < n)
                    {
                        int need = frameBytes - fill;
                        int take = Math.Min(need, n - i);
                        Buffer.BlockCopy(buf, i, acc, fill, take);
                        fill += take; i += take;
                        if (fill == frameBytes)
                        {
                            var cb = OnFrameBgr;
                            // Cloned because acc is reused for the next frame.
                            if (cb != null) cb(_w, _h, (byte[])acc.Clone());
                            fill = 0;
                        }
                    }
                }
            }
            catch { }
        }

        public void Dispose()
        {
            // Set first so a Feed failing during shutdown does not restart.
            _stop = true;
            try { _in.Close(); } catch { }
            try { if (_p != null && !_p.HasExited) _p.Kill(); } catch { }
        }
    }
}

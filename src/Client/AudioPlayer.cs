using System;
using System.Diagnostics;

namespace GarteDor.Client
{
    // Son de l'hôte : PCM s16le 48 kHz stéréo envoyé à ffplay sur son entrée standard ; sans ffplay, rien n'est joué.
    internal sealed class AudioPlayer : IDisposable
    {
        Process _p;

        public void Start()
        {
            try { _p = Process.Start(new ProcessStartInfo(Ffmpeg.Tool("ffplay"), "-v error -nodisp -f s16le -ar 48000 -ch_layout stereo -i -") { RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true }); } catch { }
        }

        public void Play(byte[] pcm)
        {
            try { _p?.StandardInput.BaseStream.Write(pcm, 0, pcm.Length); _p?.StandardInput.BaseStream.Flush(); } catch { }
        }

        public void Dispose() { try { _p.Kill(); } catch { } }
    }
}

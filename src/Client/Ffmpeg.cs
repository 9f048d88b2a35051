using System;
using System.Diagnostics;
using System.IO;

namespace GarteDor.Client
{
    // ffmpeg et ffplay : l'exe à côté du programme s'il y est, sinon celui du PATH.
    internal static class Ffmpeg
    {
        public static readonly bool Available = Starts(Path());

        public static string Path() { return Tool("ffmpeg"); }

        internal static string Tool(string name) { string p = AppDomain.CurrentDomain.BaseDirectory + name + ".exe"; return File.Exists(p) ? p : name; }

        static bool Starts(string exe)
        {
            try { Process.Start(new ProcessStartInfo(exe, "-version") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }).Dispose(); return true; }
            catch { return false; }
        }
    }
}

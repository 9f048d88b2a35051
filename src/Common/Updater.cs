/*
 * Reads version.txt from the update base, which GARTEDOR_UPDATES can replace, and when it is newer
 * downloads the exe of the same file name beside the current one, then swaps them by renaming.
 * Failures go to log.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace GarteDor.Common
{
    // BASE/app/version.txt plus récente : le nouvel exe remplace l'exe en cours (renommé .old) au prochain démarrage.
    public static class Updater
    {
        public static void AutoUpdate(string app, string version, Action<string> log) { AutoUpdate(app, version, log, Assembly.GetEntryAssembly().Location); }

        internal static void AutoUpdate(string app, string version, Action<string> log, string exe)
        {
            try
            {
                string url = (Environment.GetEnvironmentVariable("GARTEDOR_UPDATES") ?? "https://signal.example/update/") + app + "/";
                var wc = new WebClient();
                // Equal or older remote versions return early: 1.0.6 against 1.0.6 keeps the exe,
                // 1.0.6 against 1.0.5 replaces it.
                if (new Version(wc.DownloadString(url + "version.txt").Trim()) <= new Version(version)) return;
                wc.DownloadFile(url + Path.GetFileName(exe), exe + ".new");
                File.Delete(exe + ".old");
                File.Move(exe, exe + ".old");
                File.Move(exe + ".new", exe);
            }
            catch (Exception e) { log?.Invoke("mise à jour : " + e.Message); }
        }
    }
}

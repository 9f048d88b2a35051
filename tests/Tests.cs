/*
 * Exercises the UDP link, STUN and candidate parsing, the viewer, the H.264 decoder and the
 * updater against loopback sockets, a local ffmpeg and an HttpListener. Pump drives the WinForms
 * message loop so queued UI work and timer ticks run inside a test.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GarteDor.Client;
using GarteDor.Common;
using Xunit;

public class Tests
{
    static UdpLink Link(string secret) { var l = new UdpLink(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))); l.SetSecret(secret); l.Start(); return l; }
    /// <summary>
    /// Processes window messages every 10 ms until done holds or 500 steps, about 5 seconds, pass.
    /// </summary>
    static void Pump(Func<bool> done) { for (int i = 0; !done() && i < 500; i++, Thread.Sleep(10)) Application.DoEvents(); }

    [Fact]
    public void LinkCarriesDataOnlyWithTheSameSecret()
    {
        UdpLink a = Link("A"), b = Link("A"), c = Link("B");
        byte[] got = null; string log = null;
        b.OnVideo = m => got = m; a.OnLog = s => log = s;
        a.AddCandidate((IPEndPoint)b.Socket.Client.LocalEndPoint); c.AddCandidate((IPEndPoint)a.Socket.Client.LocalEndPoint);
        // a probes b, b answers and takes a as peer, then a takes b; c's tags come from another
        // secret, so a rejects and logs them and c never connects.
        Assert.True(a.HolePunch(3000)); a.SendData(Frame.Video, new byte[] { 7 });
        Assert.False(c.HolePunch(600)); Assert.Equal(new byte[] { 7 }, got); Assert.NotNull(log);
    }

    [Fact]
    public void StunAndCandidates()
    {
        var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Expects a STUN responder on local port 19302 to report the socket's own loopback
        // endpoint, and port 9 to yield null within 300 ms.
        Assert.Equal(u.Client.LocalEndPoint, Stun.Query(u, "127.0.0.1", 19302, 2000));
        Assert.Null(Stun.Query(u, "127.0.0.1", 9, 300));
        foreach (var s in new[] { null, "x", "192.2:80" }) Assert.Null(Candidates.Parse(s));
        var l = Candidates.Build(5, Candidates.Parse("192.0.2.7:9"));
        Assert.Equal("192.0.2.7:9", l.Last()); Assert.DoesNotContain("127.0.0.1:5", l);
    }

    [Fact]
    public void ViewerShowsFramesCountsLostOnesAndEncodesInput()
    {
        var f = new ViewerForm(); int[] stats = null; var jpeg = new MemoryStream();
        var pic = f.Controls.OfType<PictureBox>().Single();
        f.OnStats = (fps, loss) => stats = new[] { fps, loss };
        f.Show(); Pump(() => stats != null);
        // Rows are blue then red in BGR order; with one pixel, each 3-byte row sits in a wider
        // bitmap row, so row 1 is red only if rows are copied separately.
        f.ShowRaw(1, 2, new byte[] { 255, 0, 0, 0, 0, 255 }); Pump(() => pic.Image != null);
        Assert.Equal(Color.Red.ToArgb(), ((Bitmap)pic.Image).GetPixel(0, 1).ToArgb());
        new Bitmap(3, 4).Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
        f.ApplyFrame(jpeg.ToArray()); f.ApplyFrame(new byte[3]);
        stats = null; Pump(() => stats != null);
        // The raw and JPEG frames count as shown and the 3 bad bytes as lost in this interval: 2
        // fps and 1*100/3 = 33.
        Assert.Equal(3, pic.Image.Width); Assert.Equal(new[] { 2, 33 }, stats);
        // 258 gives bytes 1, 2; -120 keeps only its low 16 bits, 255, 136.
        Assert.Equal(new byte[] { 4, 1, 2, 0, 3, 255, 136 }, new InputEvent { Kind = InputKind.Wheel, X = 258, Y = 3, Code = -120 }.Encode());
    }

    [Fact]
    public void H264DecoderGivesWholeBgrFrames()
    {
        var h264 = new MemoryStream(); byte[] frame = null;
        Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=s=64x48 -frames 50 -f h264 -") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.BaseStream.CopyTo(h264);
        var d = new H264Decoder { OnFrameBgr = (w, h, bgr) => frame = bgr };
        Assert.True(d.Start(64, 48, Ffmpeg.Path())); d.Feed(h264.ToArray(), 0, (int)h264.Length);
        // A whole frame holds 3 bytes per pixel: 64*48*3 = 9216.
        Pump(() => frame != null); Assert.Equal(64 * 48 * 3, frame.Length);
    }

    [Fact]
    public void UpdaterReplacesTheExeOnlyForANewerVersion()
    {
        var http = new HttpListener(); var exe = Path.GetTempFileName();
        http.Prefixes.Add("http://127.0.0.1:18765/a/"); http.Start();
        new Thread(() => { while (true) using (var w = new StreamWriter(http.GetContext().Response.OutputStream)) w.Write("1.0.6"); }) { IsBackground = true }.Start(); // version.txt and exe alike
        Environment.SetEnvironmentVariable("GARTEDOR_UPDATES", "http://127.0.0.1:18765/");
        // The same version leaves the empty temp file untouched; an older running version makes
        // the served body, 1.0.6, become the exe.
        Updater.AutoUpdate("a", "1.0.6", null, exe); Assert.Equal("", File.ReadAllText(exe));
        Updater.AutoUpdate("a", "1.0.5", null, exe); Assert.Equal("1.0.6", File.ReadAllText(exe));
    }
}

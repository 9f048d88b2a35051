/*
 * Displays host frames in a stretched picture box and turns mouse and keyboard events into
 * InputEvent values for OnInput. Frames come in as JPEG bytes or raw BGR rows, possibly from other
 * threads; Show moves each image swap onto the UI thread and counts it. A one-second timer reads
 * and resets the shown and lost counts and reports them through OnStats.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GarteDor.Common;

namespace GarteDor.Client
{
    // L'écran distant étiré à la fenêtre, l'état dessous ; souris et clavier vers l'hôte.
    internal sealed class ViewerForm : Form
    {
        public Action<InputEvent> OnInput;
        public Action<int, int> OnStats; // (images/s, % perdues)
        readonly PictureBox _pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.StretchImage };
        readonly Label _status = new Label { Dock = DockStyle.Bottom };
        int _shown, _lost;

        public ViewerForm()
        {
            ClientSize = new Size(960, 560);
            // The form gets key events before the focused control, so keys reach the host
            // whichever control has focus.
            KeyPreview = true;
            Controls.AddRange(new Control[] { _pic, _status });
            var t = new System.Windows.Forms.Timer { Interval = 1000, Enabled = true };
            // Exchange reads and zeroes each counter in one step, so a frame counted from another
            // thread lands in exactly one report. Example: 2 shown and 1 lost give loss 1*100/3 =
            // 33.
            t.Tick += (s, e) => { int shown = Interlocked.Exchange(ref _shown, 0), lost = Interlocked.Exchange(ref _lost, 0); OnStats?.Invoke(shown, lost == 0 ? 0 : lost * 100 / (shown + lost)); };
            _pic.MouseMove += (s, e) => Send(InputKind.MouseMove, e.Location, 0);
            _pic.MouseDown += (s, e) => Send(InputKind.MouseDown, e.Location, Button(e));
            _pic.MouseUp += (s, e) => Send(InputKind.MouseUp, e.Location, Button(e));
            // Sous Mono la molette va au contrôle qui a le focus : prise sur la fenêtre.
            MouseWheel += (s, e) => Send(InputKind.Wheel, e.Location, e.Delta);
            KeyDown += (s, e) => Send(InputKind.KeyDown, Point.Empty, e.KeyValue);
            KeyUp += (s, e) => Send(InputKind.KeyUp, Point.Empty, e.KeyValue);
        }

        /// <summary>
        /// Left gives 1, Right 2, Middle 3; any other button is missing from the array, so IndexOf
        /// returns -1 and the code is 0.
        /// </summary>
        static int Button(MouseEventArgs e) { return Array.IndexOf(new[] { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle }, e.Button) + 1; }

        // x, y en pixels de l'image distante
        void Send(InputKind kind, Point p, int code)
        {
            var img = _pic.Image;
            // Because the image is stretched, coordinates scale by image size over box size: x 100
            // in a 960-wide box showing a 1920-wide image becomes 200. Keys pass Point.Empty, so
            // they carry 0, 0. Nothing is sent before a first frame is shown.
            if (img != null) OnInput?.Invoke(new InputEvent { Kind = kind, X = p.X * img.Width / _pic.Width, Y = p.Y * img.Height / _pic.Height, Code = code });
        }

        public void ApplyFrame(byte[] jpeg) { try { Show(Image.FromStream(new MemoryStream(jpeg))); } catch { Interlocked.Increment(ref _lost); } }

        // copie ligne par ligne : le stride du bitmap peut dépasser w*3
        public void ShowRaw(int w, int h, byte[] bgr)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
            for (int y = 0; y < h; y++) Marshal.Copy(bgr, y * w * 3, d.Scan0 + y * d.Stride, w * 3);
            bmp.UnlockBits(d);
            Show(bmp);
        }

        /// <summary>
        /// The previous image is disposed only after the box has been given the new one.
        /// </summary>
        void Show(Image img) { Ui(() => { var old = _pic.Image; _pic.Image = img; old?.Dispose(); Interlocked.Increment(ref _shown); }); }
        public void SetStatus(string s) { Ui(() => _status.Text = s); }

        // via le thread de l'interface une fois la fenêtre créée
        void Ui(Action a) { try { if (IsHandleCreated) BeginInvoke(a); else a(); } catch { } }
    }
}

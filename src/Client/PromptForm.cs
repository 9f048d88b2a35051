/*
 * Modal dialog asking for the room code: Ask shows it and returns the box text, untrimmed, when OK
 * closes it, and null otherwise, including a close by the title bar.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GarteDor.Client
{
    // Boîte de dialogue qui demande le code de la salle ; null si annulée.
    internal sealed class PromptForm : Form
    {
        readonly TextBox _code = new TextBox { Left = 12, Top = 12, Width = 260 };

        PromptForm()
        {
            Text = "Code de la salle";
            ClientSize = new Size(284, 78);
            var ok = new Button { Text = "OK", Left = 116, Top = 44, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Annuler", Left = 197, Top = 44, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _code, ok, cancel });
            // Enter presses OK and Escape presses Annuler; each button's DialogResult closes the
            // dialog with that result.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public static string Ask() { using (var f = new PromptForm()) return f.ShowDialog() == DialogResult.OK ? f._code.Text : null; }
    }
}

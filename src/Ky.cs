using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ObleRio.NiyeYavas
{
    /// <summary>
    /// Colours, fonts and small helpers shared by the window.
    /// </summary>
    public static class Ky
    {
        public static readonly Color Gray = Color.FromArgb(108, 117, 125), Dark = Color.FromArgb(33, 37, 41), Yellow = Color.FromArgb(255, 193, 7),
            Green = Color.FromArgb(25, 135, 84), Red = Color.FromArgb(200, 35, 51);
        public static readonly Font UiFont = new Font("Segoe UI", 9.75f), UiBold = new Font("Segoe UI", 9.75f, FontStyle.Bold);

        public static Button Btn(string text, bool primary, EventHandler click)
        {
            var b = new Button { Text = text, AutoSize = true, Font = primary ? UiBold : UiFont, FlatStyle = FlatStyle.Flat, BackColor = primary ? Yellow : Color.White, ForeColor = Dark, Margin = new Padding(0, 4, 6, 0) };
            b.Click += click;
            return b;
        }

        public static void Error(IWin32Window owner, Exception ex, string title)
        {
            MessageBox.Show(owner, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs the application on the form that make returns. With "--shot FILE.png" the shown
        /// window is filled by PrepareShot, drawn into FILE.png and closed.
        /// </summary>
        public static void Run(Func<Form> make)
        {
            Application.EnableVisualStyles();
            var f = make();
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--shot");
            var k = f as KyForm;
            if (k != null && i > 0 && i + 1 < args.Length) f.Shown += (s, e) => k.BeginInvoke((Action)(() => k.Shot(args[i + 1])));
            Application.Run(f);
        }
    }

    /// <summary>
    /// The window frame: a header with the title, subtitle and about button, the Body panel that
    /// the subclass fills, and a status line at the bottom.
    /// </summary>
    public class KyForm : Form
    {
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 26, ForeColor = Ky.Gray, BackColor = Color.FromArgb(248, 249, 250), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };

        public Panel Body { get; } = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 6, 14, 6) };
        public string Status { get { return _status.Text; } set { _status.Text = value; } }

        public KyForm(string title, string subtitle, string about)
        {
            Text = title; Font = Ky.UiFont; ClientSize = new Size(900, 600); StartPosition = FormStartPosition.CenterScreen;
            var head = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 66), BackColor = Ky.Dark };
            head.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI Semibold", 16f), ForeColor = Ky.Yellow, AutoSize = true, Location = new Point(14, 6) });
            head.Controls.Add(new Label { Text = subtitle, ForeColor = Color.White, AutoSize = true, Location = new Point(16, 40) });
            var ab = Ky.Btn("Haqqında", false, (s, e) => MessageBox.Show(this, about, title, MessageBoxButtons.OK, MessageBoxIcon.Information));
            ab.Anchor = AnchorStyles.Top | AnchorStyles.Right; ab.Location = new Point(ClientSize.Width - 110, 18);
            head.Controls.Add(ab);
            Controls.Add(Body);
            Controls.Add(_status);
            Controls.Add(head);
        }

        /// <summary>
        /// Called before the capture; a subclass fills the window here.
        /// </summary>
        protected virtual void PrepareShot() { }

        internal void Shot(string file)
        {
            PrepareShot();
            Application.DoEvents();
            using (var b = new Bitmap(Width, Height))
            {
                using (var g = Graphics.FromImage(b)) g.CopyFromScreen(Location, Point.Empty, Size);
                b.Save(file, ImageFormat.Png);
            }
            Close();
        }
    }
}

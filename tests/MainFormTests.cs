/*
 * Tests drive MainForm through its own controls. Open shows the window and pumps its messages, the
 * helpers find labels and buttons by walking the control tree, and Check types a server, presses
 * "Yoxla" and waits for the status line. Parallel runs are turned off for the assembly. Because of
 * that, the test that writes the mrxsmb10 registry key, the temp-file counts and the screen
 * captures never overlap with another test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleRio.NiyeYavas.Tests
{
    // Drives the window as Program makes it, through its own controls; run under xvfb-run.
    public class MainFormTests
    {
        /// <summary>
        /// Depth-first walk: each control comes before its own children, and nested panels are
        /// searched all the way down.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        /// <summary>
        /// Returns the text of every label in the window whose text begins with start, wherever
        /// that label sits.
        /// </summary>
        static string[] Texts(Form f, string start) { return All(f).OfType<Label>().Select(l => l.Text).Where(t => t.StartsWith(start)).ToArray(); }
        // The result rows, top to bottom: each begins with its icon.
        static string[] Rows(Form f) { return All(f).OfType<Label>().Where(l => l.Text.Length > 0 && "✔⚠✘".Contains(l.Text[0])).OrderBy(l => l.Parent.Top).Select(l => l.Text).ToArray(); }
        /// <summary>
        /// Single throws when no button has this text or when more than one does, so a renamed or
        /// duplicated button fails the test here.
        /// </summary>
        static void Click(Form f, string text) { All(f).OfType<Button>().Single(b => b.Text == text).PerformClick(); }

        static MainForm Open()
        {
            // With this context on the test thread, continuations that capture the current context
            // are posted to this thread's message queue, and the DoEvents loops then run them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var f = new MainForm();
            f.Show();
            // Lets the messages queued by Show be handled before the test touches any control.
            Application.DoEvents();
            return f;
        }

        // Types the server, presses "Yoxla" and pumps until the status line shows the total.
        static string[] Check(MainForm f, string server)
        {
            All(f).OfType<TextBox>().Single().Text = server;
            // Cleared first so that a "Bal " total left from an earlier check cannot end the wait
            // loop at once.
            f.Status = "";
            Click(f, "Yoxla");
            var sw = Stopwatch.StartNew();
            // Pumps messages every 10 ms for up to 120 s. On timeout it still returns the rows it
            // finds, and the caller's assertions then fail.
            while (!f.Status.StartsWith("Bal ") && sw.Elapsed.TotalSeconds < 120) { Application.DoEvents(); Thread.Sleep(10); }
            return Rows(f);
        }

        [Fact]
        public void SampleShowsFixedRowsAndTotal()
        {
            using (var f = Open())
            {
                Click(f, "Nümunə");
                Assert.Equal("Bal 63/100 · DNS:15 · Şəbəkə:16 · SMB:3 · Lokal:14 · Operativ:15", f.Status);
                Assert.Equal(5, Rows(f).Length);
                Assert.Equal("Ümumi bal: 63 / 100  —  orta — bəzi boşluqlar var", Texts(f, "Ümumi bal").Single());
            }
        }

        [Fact]
        public void CheckRunsFiveChecksInOrderAndReadsMemory()
        {
            string tmp = Path.GetTempPath();
            int before = Directory.GetFiles(tmp, "ky_disk_*.tmp").Length;
            using (var f = Open())
            {
                var rows = Check(f, "127.0.0.1");
                string[] names = { "DNS ad həlli", "Şəbəkə gecikməsi", "SMB protokol", "Lokal disk", "Operativ yaddaş" };
                // Maps each row to the first check name it contains, so the order is compared
                // without depending on the rest of the row's text.
                Assert.Equal(names, rows.Select(r => names.First(n => r.Contains(n))).ToArray());
                Assert.StartsWith("Bal ", f.Status);
                Assert.Contains("DNS:15", f.Status);
                Assert.Contains("SMB:15", f.Status); // no mrxsmb10 key in Mono's registry: SMB1 counts as off
                Assert.Single(Texts(f, "Ümumi bal: "));
                // An unchanged count of ky_disk_*.tmp files means the disk check left none of its
                // temporary files behind.
                Assert.Equal(before, Directory.GetFiles(tmp, "ky_disk_*.tmp").Length);

                // The RAM row comes from stubs/kernel32.c and follows MainForm's bands.
                long kb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ').Where(s => s != "").ElementAt(1));
                // Converts kB to GB; for example, 16,384,000 kB / 1,048,576 ≈ 15.6.
                double gb = kb / (1024.0 * 1024);
                string ram = rows[4];
                Assert.Contains(string.Format("cəmi {0:0.0} GB · boş ", gb), ram);
                int load = int.Parse(ram.Split(new[] { "yük " }, StringSplitOptions.None)[1].Split('%')[0]);
                // Expected band: 8 GB or more with load under 85% gives 15, otherwise 4 GB or more
                // gives 9, otherwise 3. For example, 15.6 GB at 90% load gives 9.
                Assert.Contains(string.Format("[{0}/15]", gb >= 8 && load < 85 ? 15 : gb >= 4 ? 9 : 3), ram);
            }
        }

        [Fact]
        public void UnresolvedNameAndSmb1ScorePoorly()
        {
            const string key = @"SYSTEM\CurrentControlSet\Services\mrxsmb10";
            using (var f = Open())
            try
            {
                // A Start value of 2 under mrxsmb10 is what the SMB check must read as an active
                // SMB1 client. The finally block removes the key even when an assertion fails, and
                // false there means no error if the key is already gone.
                using (var k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("Start", 2);
                var rows = Check(f, "yoxdur.invalid");
                Assert.StartsWith("✘  DNS ad həlli:  Ad həll olunmadı: yoxdur.invalid", rows[0]);
                Assert.Single(Texts(f, "     → Server adı DNS-də tapılmadı"));
                Assert.StartsWith("✘  SMB protokol versiyası:  SMB1 klient aktivdir", rows[2]);
                Assert.Contains("DNS:0 · Şəbəkə:10 · SMB:3", f.Status);
                Check(f, ""); // an empty field names no server, so this computer must not answer for it
                Assert.Contains("DNS:0 · Şəbəkə:10", f.Status);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void AboutButtonShowsAboutText()
        {
            string about = (string)typeof(MainForm).GetField("AboutText", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (var f = Open())
            {
                string[] seen = null;
                // The click blocks inside the modal message box, but this timer still ticks in the
                // box's loop. It finds the other open form, reads it and closes it, which lets
                // PerformClick return.
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f);
                    if (box == null) return;
                    t.Stop();
                    // Collects every private string field of the box plus its caption, so the
                    // check holds whichever field keeps the message.
                    seen = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(box)).Concat(new[] { box.Text }).ToArray();
                    box.Close();
                };
                t.Start();
                Click(f, "Haqqında");
                Assert.Contains(about, seen);
                Assert.Contains("1C Niyə Yavaş?", seen);
            }
        }

        [Fact]
        public void ShotWritesTheSampleWindow()
        {
            string png = Path.Combine(Path.GetTempPath(), "ky_shot_" + Guid.NewGuid().ToString("N") + ".png");
            // A child mono process runs the same assembly with --shot, so Ky.Run fills, captures
            // and closes the window and then exits.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --shot \"" + png + "\"") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            using (var f = Open())
            using (var shot = new Bitmap(png))
            {
                Assert.Equal(f.Size, shot.Size);
                Click(f, "Nümunə");
                Application.DoEvents();
                using (var b = new Bitmap(f.Width, f.Height))
                {
                    // Captures this window the same way Shot does, after "Nümunə". Every pixel
                    // must then equal the child's file.
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(f.Location, Point.Empty, f.Size);
                    for (int y = 0; y < b.Height; y++)
                        for (int x = 0; x < b.Width; x++)
                            Assert.Equal(b.GetPixel(x, y), shot.GetPixel(x, y));
                }
            }
            File.Delete(png);
        }
    }
}

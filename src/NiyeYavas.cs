/*
 * Builds a window that looks for client-side causes of slow 1C work. It checks name resolution and
 * round-trip time to a server the user types, whether the SMB1 client is enabled, local disk write
 * speed and physical memory. Yoxla runs the checks one after another, and each returns a Nat
 * carrying points, a maximum and a level. Goster turns that list into coloured rows and an overall
 * percentage. Each check catches its own failures and still returns a result, so one failed probe
 * changes only its own points. Numune feeds Goster a fixed sample list instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObleRio.NiyeYavas
{
    public class MainForm : KyForm
    {
        private const string AboutText = "\"1C niyə yavaş?\" sualına müştəri kompüteri tərəfindən cavab axtarır." +
            " Server ünvanını daxil edin — alət şəbəkə gecikməsini (ping), DNS-i, SMB protokol versiyasını, disk" +
            " sürətini və RAM-ı yoxlayır, ümumi bal və tövsiyələr verir.\n\nBütün yoxlamalar lokal kompüterdə" +
            " aparılır, 1C və ya serverə xüsusi giriş tələb olunmur. Server işləməyəndə də kompüterin öz göstəriciləri" +
            " (disk, RAM, SMB) yoxlanılır.";

        /// <summary>
        /// Pre-filled server name; the same name appears in the Numune sample rows.
        /// </summary>
        private readonly TextBox _server  = new TextBox { Text = "srv1c" };
        /// <summary>
        /// Scrolling container for the result rows; Goster clears and refills it on every run or
        /// sample.
        /// </summary>
        private readonly Panel _list      = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(14) };
        /// <summary>
        /// Headline showing the overall percentage and its verdict, coloured by the same bands as
        /// the text.
        /// </summary>
        private readonly Label _score     = new Label();

        public MainForm() : base("1C Niyə Yavaş?", "Müştəri tərəfi diaqnostika: şəbəkə, DNS, SMB, disk, RAM", AboutText)
        {
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 6, 0, 4) };
            top.Controls.Add(new Label { Text = "1C server ünvanı (ad və ya IP):", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 8, 6, 0) });
            _server.Width = 240; _server.Font = Ky.UiFont; _server.Margin = new Padding(0, 6, 8, 0);
            top.Controls.Add(_server);
            // The handler is async, so the window keeps responding while the probes run in the
            // background.
            top.Controls.Add(Ky.Btn("Yoxla", true, async (s, e) => await Yoxla()));
            top.Controls.Add(Ky.Btn("Nümunə", false, (s, e) => Numune()));

            _score.Dock = DockStyle.Top; _score.Height = 50; _score.Font = new Font("Segoe UI Semibold", 13f);
            _score.ForeColor = Ky.Dark; _score.TextAlign = ContentAlignment.MiddleLeft; _score.Padding = new Padding(2, 0, 0, 0);

            // Docked controls are added with the Fill list first; each later Top control lands
            // above the earlier ones, so the input bar sits at the very top, then the score, the
            // yellow strip and the list.
            Body.Controls.Add(_list);
            Body.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Ky.Yellow });
            Body.Controls.Add(_score);
            Body.Controls.Add(top);

            Status = "Server ünvanını yazıb \"Yoxla\" basın. Yoxlamalar yalnız bu kompüterdə aparılır.";
        }

        private async System.Threading.Tasks.Task Yoxla()
        {
            // Old rows are removed before probing starts, so a failed run does not leave stale
            // results on screen.
            _list.Controls.Clear(); _score.Text = "Yoxlanılır...";
            Cursor = Cursors.WaitCursor;
            var res = new System.Collections.Generic.List<Nat>();
            try
            {
                // An empty field names no server: as null it fails the DNS lookup and the pings
                // instead of reaching this computer itself.
                string srv = _server.Text.Trim(); if (srv == "") srv = null;
                // Each blocking probe runs on the thread pool and is awaited before the next one
                // starts, so the probes never overlap and the result order stays fixed: DNS, ping,
                // SMB, disk, RAM. Goster shows rows in this order.
                res.Add(await System.Threading.Tasks.Task.Run(() => DnsYoxla(srv)));
                res.Add(await System.Threading.Tasks.Task.Run(() => PingYoxla(srv)));
                res.Add(await System.Threading.Tasks.Task.Run(() => SmbYoxla()));
                res.Add(await System.Threading.Tasks.Task.Run(() => DiskYoxla()));
                // The memory check is a single native call, so it runs directly on the UI thread.
                res.Add(Ram());
                Goster(res);
            }
            catch (Exception ex) { Ky.Error(this, ex, "Diaqnostika alınmadı"); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// One check's outcome: Bal is the points earned out of Max, Seviyye is one of "yaxsi",
        /// "orta" or "pis", and Tovsiye is optional advice that adds a second line to the row.
        /// </summary>
        private class Nat { public string Ad, Netice, Seviyye, Tovsiye; public int Bal, Max; }

        private Nat DnsYoxla(string srv)
        {
            var n = new Nat { Ad = "DNS ad həlli", Max = 15 };
            System.Net.IPAddress ip;
            // A literal IP needs no lookup and gets full points; TryParse returns false for null,
            // so an empty field goes on to the lookup.
            if (System.Net.IPAddress.TryParse(srv, out ip)) { n.Netice = "IP birbaşa verilib (DNS lazım deyil)"; n.Bal = 15; n.Seviyye = "yaxsi"; return n; }
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var he = System.Net.Dns.GetHostEntry(srv);
                sw.Stop();
                n.Netice = srv + " → " + string.Join(", ", he.AddressList.Take(2).Select(a => a.ToString())) + string.Format("  ({0} ms)", sw.ElapsedMilliseconds);
                // Lookup time picks the band: for example 120 ms is not under 50 but is under 300,
                // so it scores 10 of 15 as "orta". A failed lookup scores 0.
                if (sw.ElapsedMilliseconds < 50) { n.Bal = 15; n.Seviyye = "yaxsi"; }
                else if (sw.ElapsedMilliseconds < 300) { n.Bal = 10; n.Seviyye = "orta"; n.Tovsiye = "DNS cavabı bir qədər ləngdir — serverin hosts faylına yazılması gecikməni aradan qaldıra bilər."; }
                else { n.Bal = 4; n.Seviyye = "pis"; n.Tovsiye = "DNS çox ləngdir. Serverin adını və IP-sini lokal hosts faylına əlavə edin."; }
            }
            catch { n.Netice = "Ad həll olunmadı: " + srv; n.Bal = 0; n.Seviyye = "pis"; n.Tovsiye = "Server adı DNS-də tapılmadı. Düzgün adı yoxlayın və ya hosts faylına əlavə edin."; }
            return n;
        }

        private Nat PingYoxla(string srv)
        {
            var n = new Nat { Ad = "Şəbəkə gecikməsi (ping)", Max = 35 };
            try
            {
                // Totals cover successful replies only: sum and mx feed the average and maximum,
                // and ok counts replies.
                long sum = 0; int ok = 0; long mx = 0;
                using (var p = new Ping())
                for (int i = 0; i < 4; i++)
                {
                    // Each attempt waits up to 1000 ms, so four silent attempts take about four
                    // seconds. An exception on one attempt is swallowed and counts as no reply.
                    try { var r = p.Send(srv, 1000); if (r.Status == IPStatus.Success) { sum += r.RoundtripTime; mx = Math.Max(mx, r.RoundtripTime); ok++; } }
                    catch { }
                }
                // No replies at all scores a middling 10, not 0, because ICMP may be blocked while
                // the server still works.
                if (ok == 0) { n.Netice = "Server cavab vermir (ping bloklana da bilər)"; n.Bal = 10; n.Seviyye = "orta"; n.Tovsiye = "Ping cavabsızdır — firewall ICMP-ni bağlaya bilər. 1540/1541/1560-1591 portlarını yoxlayın."; return n; }
                // Integer average over successful replies only: replies of 40 and 50 ms give ok =
                // 2 and avg 45.
                long avg = sum / ok;
                n.Netice = string.Format("orta {0} ms · maks {1} ms · {2}/4 cavab", avg, mx, ok);
                // Bands by average: up to 2 ms scores 35, up to 15 ms scores 28, up to 50 ms
                // scores 16, and anything higher scores 5. The 45 ms example lands at 16, "orta".
                if (avg <= 2) { n.Bal = 35; n.Seviyye = "yaxsi"; }
                else if (avg <= 15) { n.Bal = 28; n.Seviyye = "yaxsi"; }
                else if (avg <= 50) { n.Bal = 16; n.Seviyye = "orta"; n.Tovsiye = "Gecikmə hiss olunur — 1C fayl rejimində və ya çox interaktiv sorğularda yavaşlıq verə bilər. Simli (kabel) şəbəkə üstünlük təşkil edir."; }
                else { n.Bal = 5; n.Seviyye = "pis"; n.Tovsiye = string.Format("Gecikmə yüksəkdir ({0} ms). Wi-Fi əvəzinə kabel, şəbəkə yükü və VPN marşrutunu yoxlayın.", avg); }
            }
            catch { n.Netice = "Ping alınmadı"; n.Bal = 8; n.Seviyye = "orta"; }
            return n;
        }

        private Nat SmbYoxla()
        {
            var n = new Nat { Ad = "SMB protokol versiyası", Max = 15 };
            try
            {
                // SMB1 client (mrxsmb10)
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\mrxsmb10"))
                {
                    object start = k == null ? null : k.GetValue("Start");
                    // A Start value of 4 marks a disabled service. A missing key or missing value
                    // counts as SMB1 off and earns full points; a value Convert cannot turn into
                    // an int throws and falls to the catch, which gives 8.
                    bool smb1 = start != null && Convert.ToInt32(start) != 4;
                    if (smb1) { n.Netice = "SMB1 klient aktivdir — köhnə və yavaş protokol"; n.Bal = 3; n.Seviyye = "pis"; n.Tovsiye = "SMB1 yavaş və təhlükəsizdir. Deaktiv edin (SMB2/3 istifadə olunur): fayl bazası ilə işi sürətləndirir."; }
                    else { n.Netice = "SMB1 deaktivdir, SMB2/3 istifadə olunur"; n.Bal = 15; n.Seviyye = "yaxsi"; }
                }
            }
            catch { n.Netice = "SMB vəziyyəti oxunmadı"; n.Bal = 8; n.Seviyye = "orta"; }
            return n;
        }

        private Nat DiskYoxla()
        {
            var n = new Nat { Ad = "Lokal disk yazma sürəti", Max = 20 };
            // A GUID in the name keeps each run's temp file separate; the finally block deletes it
            // whatever happens.
            string f = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ky_disk_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var data = new byte[1024 * 1024];
                new Random().NextBytes(data);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // WriteThrough sends each 1 MiB chunk past the system's write cache, so the timing
                // reflects the disk more than memory.
                using (var fs = new FileStream(f, FileMode.Create, FileAccess.Write, FileShare.None, data.Length, FileOptions.WriteThrough))
                    for (int i = 0; i < 64; i++) fs.Write(data, 0, data.Length); // 64 MB
                sw.Stop();
                // Throughput in MB per second: 64 MB written in 400 ms gives 160, which reaches
                // the 150 band and scores 20. At 0 ms the division yields infinity, which also
                // lands in the top band.
                double mbs = 64.0 / (sw.ElapsedMilliseconds / 1000.0);
                n.Netice = string.Format("{0:0} MB/s ({1} ms / 64 MB)", mbs, sw.ElapsedMilliseconds);
                if (mbs >= 150) { n.Bal = 20; n.Seviyye = "yaxsi"; }
                else if (mbs >= 60) { n.Bal = 14; n.Seviyye = "orta"; n.Tovsiye = "Disk orta sürətlidir. 1C keş və müvəqqəti fayllar üçün SSD disk tövsiyə olunur."; }
                else { n.Bal = 5; n.Seviyye = "pis"; n.Tovsiye = string.Format("Disk yavaşdır ({0:0} MB/s). HDD-dən SSD-yə keçid 1C-ni nəzərəçarpacaq dərəcədə sürətləndirir.", mbs); }
            }
            catch { n.Netice = "Disk sürəti ölçülmədi"; n.Bal = 10; n.Seviyye = "orta"; }
            finally { try { File.Delete(f); } catch { } }
            return n;
        }

        /// <summary>
        /// Fields must keep this order and these sizes so the struct lines up with the Win32
        /// MEMORYSTATUSEX that GlobalMemoryStatusEx fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        private Nat Ram()
        {
            var n = new Nat { Ad = "Operativ yaddaş (RAM)", Max = 15 };
            try
            {
                // The API needs dwLength set to the structure size before the call.
                var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                GlobalMemoryStatusEx(ref m);
                // Byte counts become GiB by dividing by 1024³.
                double totGb = m.ullTotalPhys / (1024.0 * 1024 * 1024);
                double availGb = m.ullAvailPhys / (1024.0 * 1024 * 1024);
                n.Netice = string.Format("cəmi {0:0.0} GB · boş {1:0.0} GB · yük {2}%", totGb, availGb, m.dwMemoryLoad);
                // Full points need both 8 GB or more and a load under 85%. A 16 GB machine at 90%
                // load therefore scores 9, "orta", and anything under 4 GB scores 3.
                if (totGb >= 8 && m.dwMemoryLoad < 85) { n.Bal = 15; n.Seviyye = "yaxsi"; }
                else if (totGb >= 4) { n.Bal = 9; n.Seviyye = "orta"; n.Tovsiye = "RAM məhduddur və ya yük yüksəkdir. 1C müştərisi üçün ən azı 8 GB tövsiyə olunur."; }
                else { n.Bal = 3; n.Seviyye = "pis"; n.Tovsiye = string.Format("RAM azdır ({0:0.0} GB). Yaddaş artırılması 1C-nin cavab vaxtını yaxşılaşdırar.", totGb); }
            }
            catch { n.Netice = "RAM oxunmadı"; n.Bal = 8; n.Seviyye = "orta"; }
            return n;
        }

        private void Goster(System.Collections.Generic.List<Nat> res)
        {
            _list.Controls.Clear();
            // The five live checks have maxima of 15, 35, 15, 20 and 15, which add up to 100, so
            // pct equals the raw total. Guarding max == 0 keeps an empty list at 0%.
            int tot = res.Sum(r => r.Bal), max = res.Sum(r => r.Max);
            int pct = max == 0 ? 0 : tot * 100 / max;
            // Rows docked Top stack with the last added on top, so walking the list backwards
            // leaves them on screen in list order.
            foreach (var r in res.AsEnumerable().Reverse())
            {
                // Rows with advice get extra height for the second label.
                var p = new Panel { Dock = DockStyle.Top, Height = string.IsNullOrEmpty(r.Tovsiye) ? 44 : 66, Padding = new Padding(0, 6, 0, 6) };
                // Any level other than "yaxsi" or "orta" shows as red with a cross, as "pis" does.
                Color c = r.Seviyye == "yaxsi" ? Ky.Green : r.Seviyye == "orta" ? Color.FromArgb(180, 107, 0) : Ky.Red;
                string ic = r.Seviyye == "yaxsi" ? "✔" : r.Seviyye == "orta" ? "⚠" : "✘";
                p.Controls.Add(new Label { Text = ic + "  " + r.Ad + ":  " + r.Netice + string.Format("   [{0}/{1}]", r.Bal, r.Max), Font = Ky.UiBold, ForeColor = c, AutoSize = true, Location = new Point(0, 2) });
                // MaximumSize wraps the advice text to the list width minus 60 pixels.
                if (!string.IsNullOrEmpty(r.Tovsiye))
                    p.Controls.Add(new Label { Text = "     → " + r.Tovsiye, Font = Ky.UiFont, ForeColor = Ky.Dark, AutoSize = true, MaximumSize = new Size(_list.Width - 60, 0), Location = new Point(0, 24) });
                _list.Controls.Add(p);
            }
            // At 80% or above the verdict is good, from 55% it is middling, and below that it is
            // weak. Integer percentages make the cut-offs exact.
            string ver = pct >= 80 ? "yaxşı — kompüter tərəfi 1C üçün hazırdır" : pct >= 55 ? "orta — bəzi boşluqlar var" : "zəif — yavaşlığın səbəbi çox güman kompüter/şəbəkə tərəfidir";
            _score.Text = "Ümumi bal: " + pct + " / 100  —  " + ver;
            _score.ForeColor = pct >= 80 ? Ky.Green : pct >= 55 ? Color.FromArgb(180, 107, 0) : Ky.Red;
            // Status line shows the first word of each check name with its points, for example
            // "DNS:15".
            Status = "Bal " + pct + "/100 · " + string.Join(" · ", res.Select(r => r.Ad.Split(' ')[0] + ":" + r.Bal));
        }

        /// <summary>
        /// The fixed sample adds up to 15 + 16 + 3 + 14 + 15 = 63 of 100, so it shows the middle
        /// verdict with one row of each level.
        /// </summary>
        private void Numune()
        {
            var res = new System.Collections.Generic.List<Nat>
            {
                new Nat { Ad = "DNS ad həlli", Netice = "srv1c → 192.168.1.10  (8 ms)", Bal = 15, Max = 15, Seviyye = "yaxsi" },
                new Nat { Ad = "Şəbəkə gecikməsi (ping)", Netice = "orta 45 ms · maks 62 ms · 4/4 cavab", Bal = 16, Max = 35, Seviyye = "orta", Tovsiye = "Gecikmə hiss olunur — Wi-Fi əvəzinə kabel şəbəkə tövsiyə olunur." },
                new Nat { Ad = "SMB protokol versiyası", Netice = "SMB1 klient aktivdir — köhnə və yavaş protokol", Bal = 3, Max = 15, Seviyye = "pis", Tovsiye = "SMB1-i deaktiv edin: fayl bazası ilə işi sürətləndirir." },
                new Nat { Ad = "Lokal disk yazma sürəti", Netice = "92 MB/s (696 ms / 64 MB)", Bal = 14, Max = 20, Seviyye = "orta", Tovsiye = "1C keşi üçün SSD disk tövsiyə olunur." },
                new Nat { Ad = "Operativ yaddaş (RAM)", Netice = "cəmi 8.0 GB · boş 2.3 GB · yük 71%", Bal = 15, Max = 15, Seviyye = "yaxsi" }
            };
            Goster(res);
        }

        /// <summary>
        /// Fills the window with the sample results instead of running real probes.
        /// </summary>
        protected override void PrepareShot() { Numune(); }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Ky.Run(() => new MainForm());
        }
    }
}

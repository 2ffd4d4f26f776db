/*
 * Shows a borderless, skinned launcher window that brings local game files up to date with a
 * server manifest, shows news text and then starts the game. When the form is first shown, two
 * background threads start: one fetches the news and one runs the update check. Both report back
 * only through Ui and SetStatus, which run code on the UI thread and repaint just the news or
 * progress area. The play button stays disabled until the update check ends, whether it succeeded
 * or failed. When the launcher's own executable is replaced, the old copy is renamed to .old and
 * the process restarts; Program deletes that file on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AldeNor
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Used together in the MouseDown handler so that dragging anywhere on the borderless form
        /// moves the window, as a title-bar drag would.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        /// <summary>
        /// Install directory; every local path, the settings file and the hash cache are resolved
        /// against it.
        /// </summary>
        readonly string dir;
        string site, patch, skin;
        Image bg, barBack, barFill;
        /// <summary>
        /// Placeholder texts that are shown until the background threads replace them.
        /// </summary>
        string status = "Verificando atualizacoes...", news = "Carregando novidades...";
        /// <summary>
        /// Progress value from 0 to 100; while it is 0 no fill is drawn.
        /// </summary>
        int percent;
        SkinButton play, exit, register, siteBtn;
        readonly Font titleFont = new Font("Georgia", 15, FontStyle.Bold);
        readonly Font newsFont = new Font("Georgia", 10.5f);
        readonly Font statusFont = new Font("Segoe UI", 9, FontStyle.Bold);
        /// <summary>
        /// Fixed layout in client pixels of the 800x600 form; these rectangles are also passed to
        /// Invalidate to repaint only part of the form.
        /// </summary>
        readonly Rectangle newsRect = new Rectangle(52, 110, 528, 300);
        readonly Rectangle barRect = new Rectangle(40, 480, 397, 30);

        string IniFile => Path.Combine(dir, "launcher.ini");

        /// <summary>
        /// Returns null when the image is missing or cannot be loaded, and callers test for null
        /// before using it. The image is copied into a new Bitmap so that the source file is not
        /// kept open.
        /// </summary>
        Image Skin(string name)
        {
            string p = Path.Combine(skin, name + ".png");
            try { if (File.Exists(p)) using (var img = Image.FromFile(p)) return new Bitmap(img); } catch { }
            return null;
        }

        public MainForm()
        {
            dir = AppDomain.CurrentDomain.BaseDirectory;
            // Trailing slashes are trimmed because every URL below is built by appending "/name".
            // If the setting is absent, the patch address defaults to the site address plus
            // "/patch".
            site = Ini.Read(IniFile, "Launcher", "Site", "http://localhost/vip").TrimEnd('/');
            patch = Ini.Read(IniFile, "Launcher", "Patch", site + "/patch").TrimEnd('/');
            skin = Path.Combine(dir, "data2", "playskin", "Conquer");

            Text = "AldeNor";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 600);
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            bg = Skin("IMAGE_BACKGROUND");
            barBack = Skin("IMAGE_LOADINGBACK");
            barFill = Skin("IMAGE_LOADING1");
            if (bg != null)
            {
                // Clips the window to the opaque pixels of the background image, so the
                // transparent parts of the skin are not drawn as part of the window.
                Region = RegionFromAlpha((Bitmap)bg);
            }
            else BackColor = Color.FromArgb(40, 25, 12);

            play = new SkinButton(Skin("IMAGE_BUTTONINSTALL1"), Skin("IMAGE_BUTTONINSTALL2"), Skin("IMAGE_BUTTONINSTALL3"));
            play.Caption = "JOGAR";
            play.CaptionFont = new Font("Georgia", 17, FontStyle.Bold);
            play.Size = new Size(190, 84);
            play.Location = new Point(560, 468);
            // Kept disabled until CheckUpdates has finished.
            play.Enabled = false;
            play.Click += delegate { StartGame(); };
            register = new SkinButton(Skin("IMAGE_BUTTONFUN11"), Skin("IMAGE_BUTTONFUN12"), Skin("IMAGE_BUTTONFUN13"));
            register.Location = new Point(456, 552);
            siteBtn = new SkinButton(Skin("IMAGE_BUTTONFUN21"), Skin("IMAGE_BUTTONFUN22"), Skin("IMAGE_BUTTONFUN23"));
            siteBtn.Location = new Point(338, 552);
            exit = new SkinButton(Skin("IMAGE_EXIT1"), Skin("IMAGE_EXIT2"), Skin("IMAGE_EXIT3"));
            exit.Location = new Point(220, 552);
            register.Click += delegate { Open(site + "/cadastro.php"); };
            siteBtn.Click += delegate { Open(site + "/"); };
            exit.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { play, register, siteBtn, exit });

            // The values are the Win32 non-client left-button-down message with the caption
            // hit-test code, which starts a window move.
            MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
            Shown += delegate
            {
                // The threads start on Shown rather than in the constructor, so the window handle
                // already exists when they call Ui; Ui drops updates sent before the handle
                // exists. Marking them as background threads means they do not keep the process
                // alive after the form closes.
                new Thread(CheckUpdates) { IsBackground = true }.Start();
                new Thread(LoadNews) { IsBackground = true }.Start();
            };
            KeyPreview = true;
            // Return starts the game only after the update check has enabled the play button.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); if (e.KeyCode == Keys.Return && play.Enabled) StartGame(); };
        }

        static void Open(string url) { try { Process.Start(url); } catch { } }

        /// <summary>
        /// Scans each row and adds one rectangle, one pixel high, for each run of pixels with alpha
        /// of 60 or more. For example, a row whose pixels 10 to 19 are opaque adds the rectangle
        /// (10, y, 10, 1).
        /// </summary>
        static Region RegionFromAlpha(Bitmap b)
        {
            GraphicsPath path = new GraphicsPath();
            for (int y = 0; y < b.Height; y++)
            {
                int x = 0;
                while (x < b.Width)
                {
                    while (x < b.Width && b.GetPixel(x, y).A < 60) x++;
                    int start = x;
                    while (x < b.Width && b.GetPixel(x, y).A >= 60) x++;
                    if (x > start) path.AddRectangle(new Rectangle(start, y, x - start, 1));
                }
            }
            return new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            if (bg != null) g.DrawImage(bg, 0, 0, 800, 600);
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(90, 40, 10)))
                g.DrawString("AldeNor - Novidades", titleFont, dark, newsRect.X, newsRect.Y - 2);
            using (Pen rule = new Pen(Color.FromArgb(120, 120, 70, 20))) g.DrawLine(rule, newsRect.X, newsRect.Y + 28, newsRect.Right - 10, newsRect.Y + 28);

            Rectangle nr = new Rectangle(newsRect.X + 2, newsRect.Y + 36, newsRect.Width - 8, newsRect.Height - 40);
            using (SolidBrush txt = new SolidBrush(Color.FromArgb(70, 35, 10)))
                g.DrawString(news, newsFont, txt, nr);

            if (barBack != null) g.DrawImage(barBack, barRect);
            else using (SolidBrush sb = new SolidBrush(Color.FromArgb(50, 30, 15))) g.FillRectangle(sb, barRect);
            if (percent > 0)
            {
                // The fill area is the bar minus a 12-pixel inset on each side. At 50 percent,
                // (397 - 24) * 50 / 100.0 = 186.5, which truncates to a width of 186.
                int w = (int)((barRect.Width - 24) * Math.Min(100, percent) / 100.0);
                Rectangle fill = new Rectangle(barRect.X + 12, barRect.Y + 6, w, barRect.Height - 12);
                if (barFill != null)
                    g.DrawImage(barFill, fill, new Rectangle(12, 6, Math.Max(1, (int)((barFill.Width - 24) * Math.Min(100, percent) / 100.0)), barFill.Height - 12), GraphicsUnit.Pixel);
                else using (SolidBrush sb = new SolidBrush(Color.YellowGreen)) g.FillRectangle(sb, fill);
            }
            RectangleF r = new RectangleF(barRect.X, barRect.Bottom + 6, 500, 20);
            // Draws the text first in near-black, one pixel down and to the right, as a drop
            // shadow under the light text.
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(220, 0, 0, 0))) g.DrawString(status, statusFont, shadow, r.X + 1, r.Y + 1);
            using (SolidBrush text = new SolidBrush(Color.FromArgb(255, 235, 190))) g.DrawString(status, statusFont, text, r);

            base.OnPaint(e);
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting for it; if the handle does not exist
        /// yet, the action is dropped.
        /// </summary>
        void Ui(Action a) { if (IsHandleCreated) BeginInvoke(a); }

        void SetStatus(string s, int pct)
        {
            Ui(delegate
            {
                // A negative pct changes only the text and leaves the bar as it is.
                status = s; if (pct >= 0) percent = pct;
                // The repainted strip starts at y = 476 and is 60 pixels high, so it covers both
                // the bar (480 to 510) and the status line below it.
                Invalidate(new Rectangle(0, barRect.Y - 4, 800, 60));
            });
        }

        static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Rejects manifest paths that resolve outside the install directory, such as "../x.exe",
        /// and also paths that resolve to the directory itself; for that reason the full path must
        /// be strictly longer than the root.
        /// </summary>
        bool IsInsideDir(string rel)
        {
            string root = Path.GetFullPath(dir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', '\\')));
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        static WebClient Web()
        {
            WebClient c = new WebClient();
            c.Encoding = Encoding.UTF8;
            c.Headers[HttpRequestHeader.UserAgent] = "AldeNorLauncher/2.0";
            return c;
        }

        void LoadNews()
        {
            string text;
            try
            {
                // The tick count makes every request URL different, so a cached copy of the file
                // is not returned.
                using (WebClient c = Web()) text = c.DownloadString(patch + "/noticias.txt?t=" + DateTime.UtcNow.Ticks);
            }
            catch { text = "Nao foi possivel carregar as novidades agora.\r\n\r\nVoce ainda pode jogar normalmente."; }
            Ui(delegate { news = text.Trim(); Invalidate(newsRect); });
        }

        void CheckUpdates()
        {
            try
            {
                string manifest;
                using (WebClient c = Web()) manifest = c.DownloadString(patch + "/manifest.txt?t=" + DateTime.UtcNow.Ticks);
                List<Entry> list = new List<Entry>();
                // Each manifest line is "hash<TAB>size<TAB>path". Lines starting with "#" and
                // lines without exactly three fields are skipped. A size that is not a number
                // throws and ends the whole check in the catch below.
                foreach (string line in manifest.Split('\n'))
                {
                    string[] p = line.Trim().Split('\t');
                    if (p.Length == 3 && !p[0].StartsWith("#") && IsInsideDir(p[2])) list.Add(new Entry { Sha = p[0].ToLowerInvariant(), Size = long.Parse(p[1]), Path = p[2] });
                }

                string cacheFile = Path.Combine(dir, "launcher.cache");
                Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(cacheFile))
                    foreach (string line in File.ReadAllLines(cacheFile))
                    {
                        string[] p = line.Split('|');
                        // Cache lines are "path|length|ticks|hash"; the dictionary stores
                        // everything after the path under the path key.
                        if (p.Length == 4) cache[p[0]] = p[1] + "|" + p[2] + "|" + p[3];
                    }

                List<Entry> pending = new List<Entry>();
                for (int i = 0; i < list.Count; i++)
                {
                    Entry f = list[i];
                    // Verification fills the first 30 percent of the bar. For example, file 5 of
                    // 10 gives 5 * 30 / 10 = 15.
                    SetStatus("Verificando arquivos... " + (i + 1) + "/" + list.Count, (i + 1) * 30 / Math.Max(1, list.Count));
                    string path = Path.Combine(dir, f.Path.Replace('/', '\\'));
                    FileInfo fi = new FileInfo(path);
                    // A missing file or a size mismatch needs a download, and such files are never
                    // hashed.
                    if (!fi.Exists || fi.Length != f.Size) { pending.Add(f); continue; }
                    string key = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks, sha;
                    // The stored hash is reused only when the cached length and write time still
                    // match the file; otherwise the file is hashed again and the cache is updated.
                    // Substring skips "length|ticks|" to get the hash.
                    if (!(cache.TryGetValue(f.Path, out string cached) && cached.StartsWith(key + "|"))) { sha = Sha256(path); cache[f.Path] = key + "|" + sha; } else sha = cached.Substring(key.Length + 1);
                    if (sha != f.Sha) pending.Add(f);
                }

                long total = 0, got = 0;
                foreach (Entry f in pending) total += f.Size;
                bool restartNeeded = false;
                string me = Path.GetFileName(Application.ExecutablePath);

                foreach (Entry f in pending)
                {
                    SetStatus("Baixando " + Path.GetFileName(f.Path) + "  (" + (got / 1048576) + " de " + Math.Max(1, total / 1048576) + " MB)",
                              30 + (int)(got * 70 / Math.Max(1, total)));
                    string local = Path.Combine(dir, f.Path.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    string part = local + ".download";
                    string[] segs = f.Path.Split('/');
                    // Each path segment is escaped separately so that the "/" separators survive
                    // in the URL.
                    for (int s = 0; s < segs.Length; s++) segs[s] = Uri.EscapeDataString(segs[s]);
                    using (WebClient c = Web()) c.DownloadFile(patch + "/files/" + String.Join("/", segs), part);
                    // The download goes to a ".download" file, and the real file is replaced only
                    // after its hash matches. A mismatch aborts the remaining downloads, and the
                    // cache is not saved.
                    if (Sha256(part) != f.Sha) { File.Delete(part); throw new Exception("arquivo corrompido no download: " + f.Path); }

                    // The running launcher cannot be overwritten, but it can be renamed, so it is
                    // moved aside to .old and the new copy takes its name.
                    if (f.Path.Equals(me, StringComparison.OrdinalIgnoreCase))
                    {
                        string old = local + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(local, old);
                        File.Move(part, local);
                        restartNeeded = true;
                    }
                    else
                    {
                        if (File.Exists(local)) File.Delete(local);
                        File.Move(part, local);
                    }
                    FileInfo nf = new FileInfo(local);
                    // The new write time is recorded with the hash, so the next run can trust the
                    // cache without hashing this file again.
                    cache[f.Path] = nf.Length + "|" + nf.LastWriteTimeUtc.Ticks + "|" + f.Sha;
                    got += f.Size;
                }

                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in cache) sb.AppendLine(kv.Key + "|" + kv.Value);
                File.WriteAllText(cacheFile, sb.ToString());
                // After a self-update, a new copy is started and this one closes, so the play
                // button is never enabled in this process.
                if (restartNeeded) { Ui(delegate { Process.Start(Application.ExecutablePath); Close(); }); return; }
                SetStatus(pending.Count == 0 ? "Seu jogo esta atualizado. Bom jogo!" : "Atualizacao concluida (" + pending.Count + " arquivo(s)). Bom jogo!", 100);
            }
            catch (Exception ex) { SetStatus("Nao foi possivel verificar atualizacoes (" + ex.Message + ")", 0); }
            // Runs after both success and failure, so the player can start the game even when
            // updating fails.
            Ui(delegate { play.Enabled = true; play.Focus(); });
        }

        /// <summary>
        /// Writes COM class and type-library registration under the current user's 32-bit registry
        /// view, pointing at the .ocx file in the install directory. It does nothing if that file
        /// is absent and ignores every error, so a failure here never blocks the game from
        /// starting.
        /// </summary>
        void RegisterFlash()
        {
            try
            {
                string ocx = Path.Combine(dir, "Flash.ocx");
                if (!File.Exists(ocx)) return;
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32))
                using (var root = baseKey.CreateSubKey(@"Software\Classes"))
                {
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}")) k.SetValue("", "Shockwave Flash Object");
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\InprocServer32")) { k.SetValue("", ocx); k.SetValue("ThreadingModel", "Apartment"); }
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\ProgID")) k.SetValue("", "ShockwaveFlash.ShockwaveFlash.7");
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\VersionIndependentProgID")) k.SetValue("", "ShockwaveFlash.ShockwaveFlash");
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\TypeLib")) k.SetValue("", "{D27CDB6B-AE6D-11CF-96B8-444553540000}");
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\Version")) k.SetValue("", "1.0");
                    using (var k = root.CreateSubKey(@"CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\Control")) { }
                    using (var k = root.CreateSubKey(@"ShockwaveFlash.ShockwaveFlash")) k.SetValue("", "Shockwave Flash Object");
                    using (var k = root.CreateSubKey(@"ShockwaveFlash.ShockwaveFlash\CLSID")) k.SetValue("", "{D27CDB6E-AE6D-11CF-96B8-444553540000}");
                    using (var k = root.CreateSubKey(@"ShockwaveFlash.ShockwaveFlash\CurVer")) k.SetValue("", "ShockwaveFlash.ShockwaveFlash.7");
                    using (var k = root.CreateSubKey(@"ShockwaveFlash.ShockwaveFlash.7")) k.SetValue("", "Shockwave Flash Object");
                    using (var k = root.CreateSubKey(@"ShockwaveFlash.ShockwaveFlash.7\CLSID")) k.SetValue("", "{D27CDB6E-AE6D-11CF-96B8-444553540000}");
                    using (var k = root.CreateSubKey(@"TypeLib\{D27CDB6B-AE6D-11CF-96B8-444553540000}\1.0")) k.SetValue("", "Shockwave Flash");
                    using (var k = root.CreateSubKey(@"TypeLib\{D27CDB6B-AE6D-11CF-96B8-444553540000}\1.0\0\win32")) k.SetValue("", ocx);
                    using (var k = root.CreateSubKey(@"TypeLib\{D27CDB6B-AE6D-11CF-96B8-444553540000}\1.0\FLAGS")) k.SetValue("", "0");
                    using (var k = root.CreateSubKey(@"TypeLib\{D27CDB6B-AE6D-11CF-96B8-444553540000}\1.0\HELPDIR")) k.SetValue("", dir.TrimEnd('\\'));
                }
            }
            catch { }
        }

        void StartGame()
        {
            RegisterFlash();
            try
            {
                // The working directory is set to the install directory.
                Process.Start(new ProcessStartInfo(Path.Combine(dir, "Conquer.exe"), "blacknull") { WorkingDirectory = dir, UseShellExecute = true });
                play.Enabled = false;
                SetStatus("Abrindo o jogo...", 100);
                // A Forms timer ticks on the UI thread, so Close is called safely; the launcher
                // closes four seconds after the game starts.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 4000 };
                t.Tick += delegate { t.Stop(); Close(); };
                t.Start();
            }
            catch (Exception ex) { SetStatus("Nao foi possivel abrir o Conquer.exe: " + ex.Message, -1); }
        }
    }
}

/*
 * Runs the launcher's MainForm end to end against a local HTTP server that answers with canned
 * bytes by URL path, with launcher.ini pointing at that server. Each check pumps window messages
 * until the form reaches a state, then reads private fields by reflection and inspects files, the
 * registry and the status text. Dispose closes the server, disposes open forms, and deletes every
 * entry that was not in the base directory when the class was first used, plus the path one level
 * above.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AldeNor.Tests
{
    public class LauncherTests : IDisposable
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Outside = Path.GetFullPath(Path.Combine(Dir, "..", "x"));
        /// <summary>
        /// Captured once when the type is first used, so anything written later, including
        /// launcher.ini if it was new, counts as leftover for Dispose.
        /// </summary>
        static readonly HashSet<string> Initial = new HashSet<string>(Directory.GetFileSystemEntries(Dir));
        /// <summary>
        /// Keys are URL paths such as "/patch/manifest.txt"; any other path gets a 404.
        /// </summary>
        readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        HttpListener server;

        // Serves `served` (by URL path) on 127.0.0.1 and points launcher.ini's Site at it.
        public LauncherTests()
        {
            // Binding to port 0 makes the system choose a free port, which is read and released
            // for HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            server.BeginGetContext(Answer, null);
            File.WriteAllText(Path.Combine(Dir, "launcher.ini"), "[Launcher]\r\nSite=http://127.0.0.1:" + port + "\r\n");
        }

        void Answer(IAsyncResult r)
        {
            try
            {
                HttpListenerContext c = server.EndGetContext(r);
                // Re-arming before answering keeps the server accepting the next request; the
                // empty catch absorbs the exception from a listener that has already been closed.
                server.BeginGetContext(Answer, null);
                if (served.TryGetValue(c.Request.Url.AbsolutePath, out byte[] body)) c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
            catch { }
        }

        /// <summary>
        /// Reads a non-public instance field of MainForm by name and casts it to T.
        /// </summary>
        static T Field<T>(object o, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        // Shows a MainForm and pumps its messages until both the update check and the news are done.
        static MainForm Show()
        {
            var form = new MainForm();
            form.Show();
            // Waits until play is enabled and news no longer holds its loading placeholder.
            Pump(form, f => PlayEnabled(f) && Field<string>(f, "news") != "Carregando novidades...");
            return form;
        }

        static void Pump(MainForm form, Func<MainForm, bool> until)
        {
            var clock = Stopwatch.StartNew();
            // Gives up after 20 seconds without failing, so a hang surfaces in the assertions that
            // follow.
            while (!until(form) && clock.Elapsed.TotalSeconds < 20) { Application.DoEvents(); Thread.Sleep(10); }
        }

        static bool PlayEnabled(MainForm f) => Field<Control>(f, "play").Enabled;

        /// <summary>
        /// Lowercase hex SHA-256 with the dashes removed.
        /// </summary>
        static string Sha(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

        /// <summary>
        /// One manifest line: hash, byte length and path, separated by tabs and ended by "\n".
        /// </summary>
        static string Line(byte[] b, string path) => Sha(b) + "\t" + b.Length + "\t" + path + "\n";

        public void Dispose()
        {
            server?.Close();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            foreach (string p in Directory.GetFileSystemEntries(Dir).Where(p => !Initial.Contains(p)))
                if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p);
            File.Delete(Outside);
        }

        [Fact]
        public void UpdateDownloadsOnlyMissingAndChangedFiles()
        {
            byte[] ok = Encoding.ASCII.GetBytes("same"), fresh = Encoding.ASCII.GetBytes("new file"), changed = Encoding.ASCII.GetBytes("v2"), evil = Encoding.ASCII.GetBytes("evil");
            File.WriteAllBytes(Path.Combine(Dir, "ok.txt"), ok);
            File.WriteAllText(Path.Combine(Dir, "chg.txt"), "v1");
            // Covers a comment line, an unchanged file, a new file in a subfolder, a changed file
            // and a path leading out of the folder.
            served["/patch/manifest.txt"] = Encoding.ASCII.GetBytes("# comment\n" + Line(ok, "ok.txt") + Line(fresh, "sub/new.txt") + Line(changed, "chg.txt") + Line(evil, "../x"));
            // Served wrong on purpose: the local copy already matches the hash, so these bytes
            // must never be fetched.
            served["/patch/files/ok.txt"] = Encoding.ASCII.GetBytes("wrong");
            served["/patch/files/sub/new.txt"] = fresh;
            served["/patch/files/chg.txt"] = changed;

            MainForm form = Show();

            // Two files: sub/new.txt and chg.txt. ok.txt is skipped and "../x" is not written.
            Assert.Equal("Atualizacao concluida (2 arquivo(s)). Bom jogo!", Field<string>(form, "status"));
            Assert.True(PlayEnabled(form));
            Assert.Equal(ok, File.ReadAllBytes(Path.Combine(Dir, "ok.txt")));
            Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(Dir, "sub", "new.txt")));
            Assert.Equal(changed, File.ReadAllBytes(Path.Combine(Dir, "chg.txt")));
            Assert.False(File.Exists(Path.Combine(Dir, "x")));
            Assert.False(File.Exists(Outside));
            string[] cache = File.ReadAllLines(Path.Combine(Dir, "launcher.cache"));
            // Each cache line starts with the path before '|'; sorting ordinally avoids depending
            // on write order.
            Assert.Equal(new[] { "chg.txt", "ok.txt", "sub/new.txt" }, cache.Select(l => l.Split('|')[0]).OrderBy(p => p, StringComparer.Ordinal));
        }

        [Fact]
        public void UpdateErrorsReportAndStillEnablePlay()
        {
            byte[] good = Encoding.ASCII.GetBytes("good");
            // The manifest hash is for "good" but "tampered" is served, so the download must fail
            // its check and leave neither the file nor its .download copy.
            served["/patch/manifest.txt"] = Encoding.ASCII.GetBytes(Line(good, "bad.txt"));
            served["/patch/files/bad.txt"] = Encoding.ASCII.GetBytes("tampered");
            MainForm form = Show();
            Assert.StartsWith("Nao foi possivel verificar atualizacoes (arquivo corrompido no download:", Field<string>(form, "status"));
            Assert.False(File.Exists(Path.Combine(Dir, "bad.txt")));
            Assert.False(File.Exists(Path.Combine(Dir, "bad.txt.download")));
            Assert.True(PlayEnabled(form));
            form.Dispose();

            // With the server closed, the update check fails to connect, yet play is still
            // enabled.
            server.Close();
            form = Show();
            Assert.StartsWith("Nao foi possivel verificar atualizacoes (", Field<string>(form, "status"));
            Assert.True(PlayEnabled(form));
        }

        [Fact]
        public void NewsShowsServedTextOrFallback()
        {
            // The trailing CRLF must be trimmed from the shown news.
            served["/patch/noticias.txt"] = Encoding.UTF8.GetBytes("Evento hoje!\r\n");
            MainForm form = Show();
            Assert.Equal("Evento hoje!", Field<string>(form, "news"));
            form.Dispose();

            server.Close();
            form = Show();
            Assert.StartsWith("Nao foi possivel carregar as novidades agora.", Field<string>(form, "news"));
        }

        /// <summary>
        /// Calls the protected OnClick through reflection, which raises Click as a real click
        /// would.
        /// </summary>
        static void ClickPlay(MainForm form) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Control>(form, "play"), new object[] { EventArgs.Empty });

        [Fact]
        public void PlayRegistersFlashAndStartsTheGame()
        {
            // Uses the Conquer.exe from the stubs folder and an empty Flash.ocx.
            File.Copy(Path.Combine(Dir, "stubs", "Conquer.exe"), Path.Combine(Dir, "Conquer.exe"));
            File.WriteAllBytes(Path.Combine(Dir, "Flash.ocx"), new byte[0]);
            MainForm form = Show();
            ClickPlay(form);
            string log = Path.Combine(Dir, "conquer.log");
            Pump(form, f => File.Exists(log) && f.IsDisposed);

            // The game writes its arguments and working directory to conquer.log; the form must
            // also dispose itself after launching.
            Assert.Equal("args: blacknull | dir: " + Dir.TrimEnd('/'), File.ReadAllText(log).Trim());
            Assert.True(form.IsDisposed);
            // The default value of this class ID's InprocServer32 key under the current user must
            // point at the local Flash.ocx.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\{D27CDB6E-AE6D-11CF-96B8-444553540000}\InprocServer32"))
                Assert.Equal(Path.Combine(Dir, "Flash.ocx"), k.GetValue(""));
        }

        [Fact]
        public void PlayWithoutTheGameSaysSo()
        {
            // No Conquer.exe exists in the base directory, so starting it fails and the error
            // lands in status.
            MainForm form = Show();
            ClickPlay(form);
            Pump(form, f => Field<string>(f, "status").StartsWith("Nao foi possivel abrir"));
            Assert.StartsWith("Nao foi possivel abrir o Conquer.exe:", Field<string>(form, "status"));
        }

        [Fact]
        public void EscapeClosesTheLauncher()
        {
            MainForm form = Show();
            // Sends Escape straight to the protected OnKeyDown; the form must then close and
            // dispose.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(Keys.Escape) });
            Pump(form, f => f.IsDisposed);
            Assert.True(form.IsDisposed);
        }
    }
}

/*
 * Drives each job of the shell extension end to end against the sync app shared through
 * SyncAppFixture. Menus are built and verbs invoked through SyncAppFixture and ShellHost.Program,
 * and results are checked in the file system, in the extension's log and in the request lines the
 * sync app prints. Those lines have the form "address path -> answer", with "404" when the sync
 * app had nothing, so WaitForOutput shows which port a call reached and what came back. The sync
 * app snapshots its folder when it starts, so files made during a test are missing from that
 * snapshot and report "modified" rather than "ok".
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using LogicNP.EZShellExtensions;
using ShellHost;
using Xunit;

namespace CloudSyncExtension.Tests
{
    /// <summary>
    /// One test for each job of the extension, driven as the host drives it.
    /// </summary>
    [Collection("sync app")]
    public class JobTests
    {
        /// <summary>
        /// Shared by every class in the "sync app" collection, which xUnit runs one test at a time,
        /// so tests can change its settings and folders without racing each other.
        /// </summary>
        readonly SyncAppFixture m_app;

        public JobTests(SyncAppFixture app)
        {
            m_app = app;
        }

        /// <summary>
        /// Gives the type name of the overlay handler the host picks for a path, or null when no
        /// handler claims it.
        /// </summary>
        static string OverlayOf(string path)
        {
            OverlayIconExtension overlay = Program.FindOverlay(path);
            return overlay == null ? null : overlay.GetType().Name;
        }

        /// <summary>
        /// Unregistering must leave no overlay handler and no menu handler. The finally block
        /// registers again even when an assertion fails, so later tests still find the handlers.
        /// </summary>
        [Fact]
        public void RegisterFindsSixHandlersAndUnregisterNone()
        {
            string dll = typeof(ComReg).Assembly.Location;
            try
            {
                Program.RunComRegistration(dll, false);
                Assert.Empty(Program.LoadHandlers<OverlayIconExtension>(ShellExtension.OverlayIdentifiersKey));
                Assert.Empty(Program.LoadMenuHandlers(m_app.Synced));
                Assert.Empty(Program.LoadMenuHandlers(m_app.SyncFolder));
            }
            finally
            {
                Program.RunComRegistration(dll, true);
            }
            // The ordinal sort fixes the order whatever order the handlers load in:
            // "aaaOverlayExtension" is a prefix of the next two names, and 'E' sorts before 'L'.
            Assert.Equal(new[] { "aaaOverlayExtension", "aaaOverlayExtensionConflict", "aaaOverlayExtensionModified", "aaaOverlayLockExtension" },
                Program.LoadHandlers<OverlayIconExtension>(ShellExtension.OverlayIdentifiersKey).Select(h => h.GetType().Name).OrderBy(n => n, StringComparer.Ordinal));
            // A file gets only RightClickExtension, and the sync folder itself only
            // RightClickExtensionDir.
            Assert.IsType<RightClickExtension>(Program.LoadMenuHandlers(m_app.Synced).Single());
            Assert.IsType<RightClickExtensionDir>(Program.LoadMenuHandlers(m_app.SyncFolder).Single());
        }

        [Fact]
        public void OverlayShowsTheBadgeOfTheReportedStatus()
        {
            // Synced is reported "ok", so the plain badge applies, and its icon file must load as
            // a 16-pixel icon.
            OverlayIconExtension overlay = Program.FindOverlay(m_app.Synced);
            Assert.IsType<aaaOverlayExtension>(overlay);
            Assert.Equal("ok.ico", Path.GetFileName(overlay.GetOverlayInfo()));
            using (Icon icon = new Icon(overlay.GetOverlayInfo()))
            {
                Assert.Equal(16, icon.Width);
            }
            // "new.txt" is not in the start-up snapshot, so it reads as modified.
            // "Conflict_copy.txt" starts with "Conflict_", so it reads as a conflict. A file
            // outside the sync folder gets no badge.
            Assert.Equal("aaaOverlayExtensionModified", OverlayOf(SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "new.txt"), "new")));
            Assert.Equal("aaaOverlayExtensionConflict", OverlayOf(SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "Conflict_copy.txt"), "c")));
            Assert.Null(OverlayOf(SyncAppFixture.MakeFile(Path.Combine(m_app.Outside, "out.txt"), "o")));
        }

        [Fact]
        public void FileMenuInsideTheSyncFolder()
        {
            ShellMenu menu;
            // The menu is built inside the Options block so that the product name "Acme" shapes
            // the labels; the asserts run after the block ends.
            using (SyncAppFixture.Options("<add key=\"ProductName\" value=\"Acme\"/>"))
            {
                menu = SyncAppFixture.Menu(m_app.Synced);
            }
            // Item 0 is a separator, and item 1 is the submenu named after the product.
            Assert.True(menu.Items[0].Separator);
            Assert.Equal("Acme Sync", menu.Items[1].Text);
            Assert.Equal(new[] { "Share Link", "Direct Link", "Properties", "View In Acme WebSite", "Lock File", "Unlock File" },
                menu.Items[1].SubMenu.Items.Select(item => item.Text));
            Assert.Equal(new[] { "sharefc", "directlinkfc", "propertiesfc", "viewfc", "lockfc", "unlockfc" }, SyncAppFixture.Verbs(menu));
        }

        [Fact]
        public void FolderMenuInsideTheSyncFolder()
        {
            string folder = Path.Combine(m_app.SyncFolder, "docs");
            Directory.CreateDirectory(folder);
            ShellMenu menu = SyncAppFixture.Menu(folder);
            // Skip(4) leaves the last two entries, which name a folder rather than a file; the
            // verbs stay the same as for a file.
            Assert.Equal(new[] { "Lock Folder", "Unlock Folder" }, menu.Items[1].SubMenu.Items.Skip(4).Select(item => item.Text));
            Assert.Equal(new[] { "sharefc", "directlinkfc", "propertiesfc", "viewfc", "lockfc", "unlockfc" }, SyncAppFixture.Verbs(menu));
        }

        [Fact]
        public void MoveAFileIntoTheSyncFolder()
        {
            // A file outside the sync folder offers only the move verb. Moving removes it from its
            // place and puts it, content intact, under "My Files", which the sync app creates when
            // it starts.
            string file = SyncAppFixture.MakeFile(Path.Combine(m_app.Outside, "move me.txt"), "moved");
            Assert.Equal(new[] { "movetofc" }, SyncAppFixture.Verbs(SyncAppFixture.Menu(file)));
            Assert.True(SyncAppFixture.Invoke("movetofc", file));
            Assert.False(File.Exists(file));
            Assert.Equal("moved", File.ReadAllText(Path.Combine(m_app.SyncFolder, "My Files", "move me.txt")));
        }

        [Fact]
        public async Task MoveAFolderIntoTheSyncFolder()
        {
            string folder = Path.Combine(m_app.Outside, "tree");
            SyncAppFixture.MakeFile(Path.Combine(folder, "sub", "leaf.txt"), "leaf");
            Assert.Equal(new[] { "movedirtofc" }, SyncAppFixture.Verbs(SyncAppFixture.Menu(folder)));
            Assert.True(SyncAppFixture.Invoke("movedirtofc", folder));
            Assert.False(Directory.Exists(folder));
            Assert.Equal("leaf", File.ReadAllText(Path.Combine(m_app.SyncFolder, "My Files", "tree", "sub", "leaf.txt")));

            // A folder that holds the sync folder fails to move and is not copied into itself.
            Task<bool> intoItself = Task.Run(() => SyncAppFixture.Invoke("movedirtofc", m_app.Root));
            // The failed move shows a message box, so Invoke runs on another task and
            // CloseMessageBox dismisses the box so that task can finish and report false.
            SyncAppFixture.CloseMessageBox();
            Assert.False(await intoItself);
            Assert.False(Directory.Exists(Path.Combine(m_app.SyncFolder, "My Files", Path.GetFileName(m_app.Root))));
        }

        [Fact]
        public void ShareLinkAndDirectLinkAreLogged()
        {
            // The space in the name comes back as %20 because the sync app escapes each path
            // segment of a link. The share request arrives on the UI port, yet the link it returns
            // is built on the main port.
            string file = SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "shared file.txt"), "s");
            string link = "http://127.0.0.1:" + m_app.Port + "/share/shared%20file.txt";
            Assert.True(SyncAppFixture.Invoke("sharefc", file));
            m_app.WaitForOutput("http://127.0.0.1:" + m_app.UiPort + "/getsharelink " + file + " -> " + link);
            Assert.Contains("Shared file url " + link, SyncAppFixture.Log());
            // The direct link logs the same address as the share, because the sync app answers a
            // shared link only for a path that was shared before.
            Assert.True(SyncAppFixture.Invoke("directlinkfc", file));
            Assert.Contains("Direct Link file url " + link, SyncAppFixture.Log());
        }

        [Fact]
        public void ViewInSiteAndPropertiesReachTheSyncApp()
        {
            string folder = Path.Combine(m_app.SyncFolder, "viewed");
            Directory.CreateDirectory(folder);
            // View goes to the main port and gets back "/web/" plus the path relative to the sync
            // folder. Properties go to the UI port, where the sync app answers "shown".
            Assert.True(SyncAppFixture.Invoke("viewfc", folder));
            m_app.WaitForOutput("http://127.0.0.1:" + m_app.Port + "/viewwebfile " + folder + " -> http://127.0.0.1:" + m_app.Port + "/web/viewed");
            Assert.True(SyncAppFixture.Invoke("propertiesfc", m_app.Synced));
            m_app.WaitForOutput("http://127.0.0.1:" + m_app.UiPort + "/properties " + m_app.Synced + " -> shown");
        }

        [Fact]
        public void LockAndUnlockMoveTheLockBadge()
        {
            // Both entries are made after the sync app started, so once unlocked they drop from
            // the lock badge to the modified one, not to ok. The sync app ranks locked above every
            // status except "none".
            string file = SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "lockme.txt"), "l");
            string folder = Path.Combine(m_app.SyncFolder, "lockdir");
            Directory.CreateDirectory(folder);
            foreach (string path in new[] { file, folder })
            {
                Assert.True(SyncAppFixture.Invoke("lockfc", path));
                Assert.Equal("aaaOverlayLockExtension", OverlayOf(path));
                Assert.True(SyncAppFixture.Invoke("unlockfc", path));
                Assert.Equal("aaaOverlayExtensionModified", OverlayOf(path));
            }
        }

        [Fact]
        public void ResolveConflictSendsTheBaseFile()
        {
            // The extension sends the base file of a conflict copy: "Conflict_a.txt" gives
            // "a.txt", and the stamped copy gives "b.txt". The sync app counts the copies beside
            // that base, here one each, and answers the count even though neither a.txt nor b.txt
            // exists.
            string prefixed = SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "Conflict_a.txt"), "1");
            string stamped = SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "b(Conflict_2021-04-14_16-16-07).txt"), "2");
            Assert.True(SyncAppFixture.Invoke("resolvefc", prefixed));
            m_app.WaitForOutput("/resolveconflict " + Path.Combine(m_app.SyncFolder, "a.txt") + " -> 1");
            Assert.True(SyncAppFixture.Invoke("resolvefc", stamped));
            m_app.WaitForOutput("/resolveconflict " + Path.Combine(m_app.SyncFolder, "b.txt") + " -> 1");
        }

        [Fact]
        public void LogRollsOverPastOneMegabyte()
        {
            // The old ".0" file is deleted first, so its length afterwards reflects only this
            // roll-over.
            string log = Path.Combine(Path.GetTempPath(), "fcext.log");
            File.Delete(log + ".0");
            // 1,100,000 characters plus a newline is past one megabyte, whether that is counted as
            // 1,000,000 or 1,048,576 bytes. The next entry must therefore move the whole file to
            // ".0" and start a new log that holds only that entry.
            File.WriteAllText(log, new string('x', 1100000) + Environment.NewLine);
            SimpleLogger.LogDebug("after the roll-over");
            Assert.Equal(1100000 + Environment.NewLine.Length, new FileInfo(log + ".0").Length);
            Assert.EndsWith("DEBUG --> after the roll-over", File.ReadAllLines(log).Single());
        }

        [Fact]
        public async Task SecureIpcPostSendsBasicAuthenticationOverHttps()
        {
            // Plays a one-shot HTTPS server on an ephemeral loopback port with the test
            // certificate. It reads request headers up to the blank line, keeps the Authorization
            // value, and replies with the 5-byte body "hello".
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loopback.pfx"), "");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task<string> server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate);
                    StreamReader reader = new StreamReader(ssl, Encoding.ASCII);
                    string authorization = null;
                    for (string line = reader.ReadLine(); line != ""; line = reader.ReadLine())
                    {
                        if (line.StartsWith("Authorization: "))
                        {
                            authorization = line.Substring("Authorization: ".Length);
                        }
                    }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello");
                    ssl.Write(reply, 0, reply.Length);
                    return authorization;
                }
            });

            string result;
            // The post must accept this server's certificate, return the body in result, and send
            // Basic authentication whose decoded user part is "syncelectronui".
            Assert.True(SecureIpcProxy.SecureIpcPost("https://127.0.0.1:" + port + "/status", out result));
            Assert.Equal("hello", result);
            string authorizationHeader = await server;
            listener.Stop();
            Assert.StartsWith("Basic ", authorizationHeader);
            Assert.StartsWith("syncelectronui:", Encoding.Default.GetString(Convert.FromBase64String(authorizationHeader.Substring(6))));

            // The listener was stopped after its single accept, so this post finds nothing
            // listening and must return false with an empty result.
            Assert.False(SecureIpcProxy.SecureIpcPost("https://127.0.0.1:" + port + "/status", out result));
            Assert.Equal("", result);
        }
    }
}

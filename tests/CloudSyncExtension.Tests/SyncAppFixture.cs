using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LogicNP.EZShellExtensions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudSyncExtension.Tests
{
    [CollectionDefinition("sync app")]
    public class SyncAppCollection : ICollectionFixture<SyncAppFixture>
    {
    }

    /// <summary>
    /// Starts the sync app stand-in on a temporary sync folder and ports of its own, with the UI
    /// calls on a port of their own (uimode "el"), and registers the extension through ComReg.
    /// The tests share the registry and these ports, so they run one at a time.
    /// </summary>
    public sealed class SyncAppFixture : IDisposable
    {
        readonly Process m_syncApp;
        readonly List<string> m_output = new List<string>();
        readonly string m_root = Path.Combine(Path.GetTempPath(), "cloudsync-tests-" + Guid.NewGuid().ToString("N"));

        public SyncAppFixture()
        {
            SyncFolder = Path.Combine(m_root, "sync");
            Outside = Path.Combine(m_root, "outside");
            Directory.CreateDirectory(SyncFolder);
            Directory.CreateDirectory(Outside);
            Synced = Path.Combine(SyncFolder, "synced.txt");
            File.WriteAllText(Synced, "synced");
            Port = FreePort();
            UiPort = FreePort();

            // Started before this process reads the settings, which the stand-in writes.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyncApp.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + SyncFolder + "\" ipcport=" + Port + " uimode=el uiipcport=" + UiPort + " myfilesdisabled=0");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_syncApp = Process.Start(start);
            m_syncApp.OutputDataReceived += (sender, e) => { lock (m_output) { if (e.Data != null) m_output.Add(e.Data); } };
            m_syncApp.BeginOutputReadLine();
            WaitForOutput("Serving " + SyncFolder);

            ComReg.Register(null);
        }

        public string Root { get { return m_root; } }
        public string SyncFolder { get; private set; }
        public string Outside { get; private set; }
        public string Synced { get; private set; }
        public int Port { get; private set; }
        public int UiPort { get; private set; }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits for a line that the stand-in prints, such as the one it prints for each request.
        /// </summary>
        public void WaitForOutput(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (m_output)
                {
                    if (m_output.Any(line => line.Contains(text)))
                    {
                        return;
                    }
                }
                Thread.Sleep(100);
            }
            lock (m_output)
            {
                Assert.Fail("The sync app did not print \"" + text + "\"; it printed:\n" + String.Join("\n", m_output));
            }
        }

        /// <summary>
        /// Sets a value of the sync app's settings (null deletes it) until the result is disposed.
        /// </summary>
        public IDisposable Setting(string name, string value)
        {
            object old;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SyncApp.Program.SettingsKey))
            {
                old = key.GetValue(name);
            }
            Set(name, value);
            return new Restore(() => Set(name, (string)old));
        }

        static void Set(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SyncApp.Program.SettingsKey))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        /// <summary>
        /// Writes fcextopt.xml beside the extension's DLL with these &lt;add&gt; nodes, until the
        /// result is disposed.
        /// </summary>
        public static IDisposable Options(string addNodes)
        {
            string file = Path.Combine(Utility.getCurrentBasePath(), "fcextopt.xml");
            File.WriteAllText(file, "<Settings>" + addNodes + "</Settings>");
            return new Restore(() => File.Delete(file));
        }

        /// <summary>
        /// A file with this content, made where the path says.
        /// </summary>
        public static string MakeFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The menu that the handler registered for the path builds, as Explorer gets it; null
        /// when the handler adds none.
        /// </summary>
        public static ShellMenu Menu(params string[] paths)
        {
            ContextMenuExtension handler = ShellHost.Program.LoadMenuHandlers(paths[0]).Single();
            return handler.Initialize(paths) ? handler.QueryContextMenu() : null;
        }

        /// <summary>
        /// The verbs of the submenu inside the sync folder, or of the menu outside it.
        /// </summary>
        public static string[] Verbs(ShellMenu menu)
        {
            ShellMenuItem sub = menu.Items.FirstOrDefault(item => item.HasSubMenu);
            return (sub == null ? menu : sub.SubMenu).Items.Where(item => !item.Separator).Select(item => item.Verb).ToArray();
        }

        public static bool Invoke(string verb, string path)
        {
            ContextMenuExtension handler = ShellHost.Program.LoadMenuHandlers(path).Single();
            Assert.True(handler.Initialize(new string[] { path }));
            Assert.NotNull(handler.QueryContextMenu().FindItem(verb));
            return handler.InvokeCommand(verb);
        }

        /// <summary>
        /// Waits for the message box that a failing verb shows, and closes it.
        /// </summary>
        public static void CloseMessageBox()
        {
            for (int i = 0; i < 100; i++)
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (box != null)
                {
                    box.Invoke(new Action(box.Close));
                    return;
                }
                Thread.Sleep(100);
            }
            Assert.Fail("No message box was shown");
        }

        public static string Log()
        {
            string log = Path.Combine(Path.GetTempPath(), "fcext.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public void Dispose()
        {
            ComReg.UnRegister(null);
            m_syncApp.Kill();
            m_syncApp.WaitForExit();
            Directory.Delete(m_root, true);
        }

        sealed class Restore : IDisposable
        {
            readonly Action m_restore;

            public Restore(Action restore)
            {
                m_restore = restore;
            }

            public void Dispose()
            {
                m_restore();
            }
        }
    }
}

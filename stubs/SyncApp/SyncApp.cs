// Stand-in for the desktop sync app, which is not here. It does the two parts of it that the
// extension relies on: it writes the settings that Utility.cs reads from the registry, and it
// serves on 127.0.0.1 the endpoints that SyncAppServer.cs calls, answered from the real state of
// the sync folder. Start: SyncApp.exe <syncfolder> [name=value ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace SyncApp
{
    public class Program
    {
        public const string SettingsKey = @"Software\LordaNix\FileCloudSync";

        static string m_syncFolder;
        static string m_baseUrl;
        /// <summary>
        /// Last-write time of every entry under the sync folder at start: the synced state.
        /// </summary>
        static Dictionary<string, DateTime> m_synced = new Dictionary<string, DateTime>();
        static HashSet<string> m_locked = new HashSet<string>();
        static HashSet<string> m_shares = new HashSet<string>();

        static void Main(string[] args)
        {
            m_syncFolder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            Dictionary<string, string> settings = args.Skip(1).Select(a => a.Split(new char[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);

            // Each start writes the whole set of settings, and closing the key saves them before
            // the first request.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("syncfolder", m_syncFolder);
                foreach (KeyValuePair<string, string> setting in settings)
                {
                    key.SetValue(setting.Key, setting.Value);
                }
            }

            Directory.CreateDirectory(Path.Combine(m_syncFolder, "My Files"));
            foreach (string entry in Directory.GetFileSystemEntries(m_syncFolder, "*", SearchOption.AllDirectories))
            {
                m_synced[entry] = File.GetLastWriteTimeUtc(entry);
            }

            string port = settings.ContainsKey("ipcport") ? settings["ipcport"] : "34320";
            m_baseUrl = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(m_baseUrl + "/");
            if (settings.ContainsKey("uimode") && settings["uimode"] == "el" && settings.ContainsKey("uiipcport"))
            {
                listener.Prefixes.Add("http://127.0.0.1:" + settings["uiipcport"] + "/");
            }
            listener.Start();
            Console.WriteLine("Serving " + m_syncFolder + " on " + String.Join(" ", listener.Prefixes));

            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        static void Handle(HttpListenerContext context)
        {
            string endpoint = context.Request.Url.AbsolutePath;
            string path = context.Request.QueryString["path"];
            string column = "result";
            string answer = null;
            try
            {
                path = path == null ? null : Path.GetFullPath(path);
                if (endpoint == "/status")
                {
                    column = "syncfolder";
                    answer = m_syncFolder;
                }
                else if (path != null && IsInSyncFolder(path))
                {
                    answer = Answer(endpoint, path, ref column);
                }
            }
            catch (Exception ex)
            {
                answer = null;
                Console.WriteLine(endpoint + " failed: " + ex.Message);
            }

            Console.WriteLine(context.Request.Url.GetLeftPart(UriPartial.Path) + " " + path + " -> " + (answer ?? "404"));
            context.Response.StatusCode = answer == null ? 404 : 200;
            if (answer != null)
            {
                byte[] body = Encoding.UTF8.GetBytes("<reply><" + column + ">" + SecurityElement.Escape(answer) + "</" + column + "></reply>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        /// <summary>
        /// The reply for an endpoint that takes a path inside the sync folder, with the column it
        /// goes in; null for 404.
        /// </summary>
        static string Answer(string endpoint, string path, ref string column)
        {
            switch (endpoint)
            {
                case "/getoverlaystatus":
                    column = "status";
                    return Status(path);

                case "/lock":
                    m_locked.Add(path);
                    return "locked";

                case "/unlock":
                    return m_locked.Remove(path) ? "unlocked" : "was not locked";

                case "/getsharelink":
                    column = "url";
                    m_shares.Add(path);
                    return Link("share", path);

                case "/getsharedlink":
                    column = "url";
                    return m_shares.Contains(path) ? Link("share", path) : null;

                case "/viewwebfile":
                    string address = Link("web", path);
                    Console.WriteLine("Opening " + address);
                    return address;

                case "/properties":
                    long size = File.Exists(path) ? new FileInfo(path).Length : Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                    Console.WriteLine("Properties of " + path + ": " + size + " bytes, written " + File.GetLastWriteTime(path) + ", " + Status(path));
                    return "shown";

                case "/resolveconflict":
                    string[] copies = ConflictCopies(path);
                    foreach (string copy in copies)
                    {
                        Console.WriteLine("Conflict copy of " + path + ": " + copy);
                    }
                    return copies.Length.ToString();
            }
            return null;
        }

        static bool IsInSyncFolder(string path)
        {
            return path == m_syncFolder || path.StartsWith(m_syncFolder + Path.DirectorySeparatorChar);
        }

        static string Status(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return "none";
            }
            if (m_locked.Contains(path))
            {
                return "locked";
            }
            string name = Path.GetFileName(path);
            if (File.Exists(path) && (name.StartsWith("Conflict_") || name.Contains("(Conflict_") || ConflictCopies(path).Length > 0))
            {
                return "conflict";
            }
            DateTime synced;
            if (!m_synced.TryGetValue(path, out synced) || synced != File.GetLastWriteTimeUtc(path))
            {
                return "modified";
            }
            return "ok";
        }

        /// <summary>
        /// The conflict copies beside a file, in both name forms: "Conflict_a.txt" and
        /// "a(Conflict_stamp).txt".
        /// </summary>
        static string[] ConflictCopies(string path)
        {
            string directory = Path.GetDirectoryName(path);
            return Directory.GetFiles(directory, Path.GetFileNameWithoutExtension(path) + "(Conflict_*")
                .Concat(Directory.GetFiles(directory, "Conflict_" + Path.GetFileName(path))).ToArray();
        }

        /// <summary>
        /// An address on this stand-in, from the path relative to the sync folder.
        /// </summary>
        static string Link(string kind, string path)
        {
            string relative = path.Substring(m_syncFolder.Length).TrimStart(Path.DirectorySeparatorChar);
            return m_baseUrl + "/" + kind + "/" + String.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
        }
    }
}

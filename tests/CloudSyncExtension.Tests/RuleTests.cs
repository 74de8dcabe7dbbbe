/*
 * Checks the rules behind the jobs against the shared sync app, changing one setting or option at
 * a time: which entries and labels the extension shows, which port each call goes to, and what it
 * does with a 404 or with no answer. Registry settings change through m_app.Setting and options
 * through SyncAppFixture.Options, each inside a using block that bounds the change. A sync app
 * that is down is reached by pointing ipcport at a free port where nothing listens.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using LogicNP.EZShellExtensions;
using Xunit;

namespace CloudSyncExtension.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: which entries the menus offer, their labels, the ports the
    /// calls go to, and what the extension does when the sync app answers 404 or not at all.
    /// </summary>
    [Collection("sync app")]
    public class RuleTests
    {
        /// <summary>
        /// Shared through the "sync app" collection, so these tests run one at a time with JobTests
        /// over the same sync folder and settings.
        /// </summary>
        readonly SyncAppFixture m_app;

        public RuleTests(SyncAppFixture app)
        {
            m_app = app;
        }

        /// <summary>
        /// Gives the texts of the product submenu, which is item 1 of the menu built for the path.
        /// </summary>
        static string[] SubmenuTexts(string path)
        {
            return SyncAppFixture.Menu(path).Items[1].SubMenu.Items.Select(item => item.Text).ToArray();
        }

        [Fact]
        public void SubmenuEntriesDependOnTheFile()
        {
            // The files sit in their own folder so that copies made by other tests are not beside
            // them. Resolve is offered for a stamped copy itself and for files with a prefixed or
            // a stamped copy beside them, the cases in which the sync app reports conflict;
            // plain.txt has no copy.
            string folder = Path.Combine(m_app.SyncFolder, "conflicts");
            string stampedCopy = SyncAppFixture.MakeFile(Path.Combine(folder, "x(Conflict_1).txt"), "x");
            string withPrefixedCopy = SyncAppFixture.MakeFile(Path.Combine(folder, "y.txt"), "y");
            SyncAppFixture.MakeFile(Path.Combine(folder, "Conflict_y.txt"), "y");
            string withStampedCopy = SyncAppFixture.MakeFile(Path.Combine(folder, "z.txt"), "z");
            SyncAppFixture.MakeFile(Path.Combine(folder, "z(Conflict_2).txt"), "z");
            string plain = SyncAppFixture.MakeFile(Path.Combine(folder, "plain.txt"), "p");
            foreach (string conflict in new[] { stampedCopy, withPrefixedCopy, withStampedCopy })
            {
                Assert.Contains("resolvefc", SyncAppFixture.Verbs(SyncAppFixture.Menu(conflict)));
            }
            Assert.DoesNotContain("resolvefc", SyncAppFixture.Verbs(SyncAppFixture.Menu(plain)));

            // A file under "My Files" loses only the direct link entry.
            string inMyFiles = SyncAppFixture.MakeFile(Path.Combine(m_app.SyncFolder, "My Files", "mine.txt"), "m");
            Assert.Equal(new[] { "sharefc", "propertiesfc", "viewfc", "lockfc", "unlockfc" }, SyncAppFixture.Verbs(SyncAppFixture.Menu(inMyFiles)));
        }

        [Fact]
        public void LabelsFollowTheRegistryLanguage()
        {
            string folder = Path.Combine(m_app.SyncFolder, "labels");
            Directory.CreateDirectory(folder);
            string outside = SyncAppFixture.MakeFile(Path.Combine(m_app.Outside, "label.txt"), "l");
            using (SyncAppFixture.Options("<add key=\"ProductName\" value=\"Acme\"/>"))
            {
                using (m_app.Setting("language", "french"))
                {
                    Assert.Equal(new[] { "Partager le lien", "Lien direct", "Propriétés", "Accéder dans le site Acme", "Verrouiller le fichier", "Déverouiller le fichier" }, SubmenuTexts(m_app.Synced));
                    Assert.Equal("Déplacer vers le dossier Acme", SyncAppFixture.Menu(outside).Items[1].Text);
                }
                using (m_app.Setting("language", "italian"))
                {
                    // In Italian only the lock pair is checked, and its words follow whether the
                    // path is a file or a folder.
                    Assert.Equal(new[] { "Blocca File", "Sblocca File" }, SubmenuTexts(m_app.Synced).Skip(4));
                    Assert.Equal(new[] { "Blocca cartella", "Sblocca cartella" }, SubmenuTexts(folder).Skip(4));
                }
                // An unknown language falls back to English labels, whose wording differs from
                // what FileMenuInsideTheSyncFolder expects, for example "Copy Direct Link" rather
                // than "Direct Link".
                using (m_app.Setting("language", "klingon"))
                {
                    Assert.Equal(new[] { "Share Link", "Copy Direct Link", "View Properties", "View in Acme Site", "Lock File", "Unlock File" }, SubmenuTexts(m_app.Synced));
                    Assert.Equal("Move to Acme", SyncAppFixture.Menu(outside).Items[1].Text);
                }
            }
        }

        [Fact]
        public void OptionsFileTurnsEntriesOffOnlyWithZero()
        {
            string outside = SyncAppFixture.MakeFile(Path.Combine(m_app.Outside, "options.txt"), "o");
            // Only "0" turns an entry off. EnableShare "false" keeps share and direct link, while
            // lock, view and move vanish, which leaves an outside file with no entries at all.
            using (SyncAppFixture.Options("<add key=\"EnableLock\" value=\"0\"/><add key=\"EnableView\" value=\"0\"/><add key=\"EnableShare\" value=\"false\"/><add key=\"EnableMove\" value=\"0\"/>"))
            {
                Assert.Equal(new[] { "sharefc", "directlinkfc", "propertiesfc" }, SyncAppFixture.Verbs(SyncAppFixture.Menu(m_app.Synced)));
                Assert.Empty(SyncAppFixture.Verbs(SyncAppFixture.Menu(outside)));
            }
        }

        [Fact]
        public void MoveIsOfferedOnlyWhenMyFilesIsEnabled()
        {
            string outside = SyncAppFixture.MakeFile(Path.Combine(m_app.Outside, "myfiles.txt"), "m");
            Assert.Equal(new[] { "movetofc" }, SyncAppFixture.Verbs(SyncAppFixture.Menu(outside)));
            // Both "1" and null for myfilesdisabled hide the move entry that the first assertion
            // shows under the starting settings.
            foreach (string disabled in new[] { "1", null })
            {
                using (m_app.Setting("myfilesdisabled", disabled))
                {
                    Assert.Empty(SyncAppFixture.Verbs(SyncAppFixture.Menu(outside)));
                }
            }
        }

        [Fact]
        public void NoMenuForMultiSelectionNorBadgeOrMenuWhileTheSyncAppIsDown()
        {
            // Two selected paths give no menu. With ipcport on a free port nothing answers, so
            // neither a menu nor a badge appears.
            Assert.Null(SyncAppFixture.Menu(m_app.Synced, m_app.Synced));
            using (m_app.Setting("ipcport", SyncAppFixture.FreePort().ToString()))
            {
                Assert.Null(SyncAppFixture.Menu(m_app.Synced));
                Assert.Null(ShellHost.Program.FindOverlay(m_app.Synced));
            }
        }

        [Fact]
        public void UiCallsGoToTheUiPortOnlyInUiModeEl()
        {
            // Under the fixture's settings getUIPortNum gives UiPort, which is the "el" case. Any
            // other mode, here "wx", sends UI calls such as Properties to the main port, which the
            // sync app always serves.
            Assert.Equal(m_app.UiPort.ToString(), Utility.getUIPortNum());
            using (m_app.Setting("uimode", "wx"))
            {
                Assert.Equal(m_app.Port.ToString(), Utility.getUIPortNum());
                Assert.True(SyncAppFixture.Invoke("propertiesfc", m_app.Synced));
                m_app.WaitForOutput("http://127.0.0.1:" + m_app.Port + "/properties " + m_app.Synced + " -> shown");
            }
        }

        [Fact]
        public void SyncAppServerAnswersEmptyOnNotFoundAndWhenUnreachable()
        {
            string outside = Path.Combine(m_app.Outside, "not synced.txt");
            // The path lies outside the sync folder, so the sync app answers 404, which
            // getOverlayStatus turns into "none" and logs. Synced has no shared link, so
            // getDirectLink gives an empty string.
            Assert.Equal("none", new SyncAppServer().getOverlayStatus(outside));
            Assert.Contains("404 Not Found for " + outside, SyncAppFixture.Log());
            Assert.Equal("", new SyncAppServer().getDirectLink(m_app.Synced));

            using (m_app.Setting("ipcport", SyncAppFixture.FreePort().ToString()))
            {
                // With nothing listening, the status check returns false and lockUnlockFile gives
                // an empty string rather than throwing.
                Assert.False(new SyncAppServer().getServerStatus(new DataSet()));
                Assert.Equal("", new SyncAppServer().lockUnlockFile(m_app.Synced, true));
            }
        }
    }
}

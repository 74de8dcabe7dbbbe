/*
 * Shell overlay handler, registered with COM under a fixed GUID, that puts an icon on files the
 * sync server reports as "modified". For each file the shell asks about, it fetches the status
 * from a new SyncAppServer. The icon path is the extension's base path plus modified.ico.
 */
using System;
using LogicNP.EZShellExtensions;
using System.Security.AccessControl;

namespace CloudSyncExtension
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("504E947F-D821-4753-9C9A-C9BF10E08C15")]
    public class OverlayExtension : OverlayIconExtension
    {
        string m_status;

        public OverlayExtension()
            : base()
        {
            m_status = "none";
        }

        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            m_status = getStatus(targetFile);
            // The string comparison is exact and case-sensitive, so any other status, including
            // "none", leaves the file unmarked.
            if(m_status == "modified")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private string getStatus(string path)
        {
            SyncAppServer s = new SyncAppServer();
            return s.getOverlayStatus(path);
        }

        protected override bool OnGetOverlayIconFileAndIndex(IconFileAndIndexEventArgs e)
        {
            // Only the icon file is set here, and the shell receives this same path for every file
            // this handler marks.
            e.IconFile = Utility.getCurrentBasePath() + System.IO.Path.DirectorySeparatorChar + "modified.ico";
            return true;
        }
    }
}

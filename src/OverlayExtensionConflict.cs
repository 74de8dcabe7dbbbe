/*
 * Shell overlay handler, registered with COM under its own GUID, that marks files the sync server
 * reports as "conflict". When the shell asks whether to draw the overlay, it queries a new
 * SyncAppServer with the file path. When the shell asks for the image, it supplies conflict.ico
 * from the extension's base path.
 */
using System;
using LogicNP.EZShellExtensions;
using System.Security.AccessControl;

namespace CloudSyncExtension
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("68815609-53AF-4E6A-902D-63F57AA693D4")]
    public class OverlayExtensionConflict : OverlayIconExtension
    {
        string m_status;

        public OverlayExtensionConflict()
            : base()
        {
            m_status = "none";
        }

        protected override bool OnShouldDisplayOverlayIcon(string targetFile, int targetFileAttributes)
        {
            m_status = getStatus(targetFile);
            // The check is an exact, case-sensitive match, so any status other than "conflict",
            // including "none", hides this overlay.
            if(m_status == "conflict")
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
            // The path is the base path, the platform's directory separator and then the file
            // name.
            e.IconFile = Utility.getCurrentBasePath() + System.IO.Path.DirectorySeparatorChar + "conflict.ico";
            return true;
        }
    }
}

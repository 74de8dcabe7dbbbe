/*
 * Writes one timestamped line per call to fcext.log in the temp folder, opening and closing the
 * file each time. Before a write, a log over 1 MB is copied to fcext.log.0, replacing any earlier
 * copy, and then deleted, so at most two log files exist.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using LogicNP.EZShellExtensions;

namespace CloudSyncExtension
{        
    public static class SimpleLogger
    {
        public static void LogError(string logMessage)
        {            
            Log("ERROR", logMessage);
        }

        public static void LogDebug(string logMessage)
        {
            Log("DEBUG", logMessage);
        }

        private static void Log(string type, string logMessage) 
        {
            string tempLogPath = Path.GetTempPath();
            string logFile = tempLogPath + "\\fcext.log";

            String logFilePath = String.Format(logFile, DateTime.Now);
            bool bFileExist = false;                
            if(File.Exists(logFilePath))
            {
                bFileExist = true;
            }

            // The size is in megabytes: 1,200,000 bytes / 1024 / 1024 ≈ 1.14 exceeds 1.0 and
            // triggers the rollover, while exactly 1,048,576 bytes gives 1.0 and does not.
            if( (bFileExist) && ( ((new System.IO.FileInfo(logFilePath)).Length / 1024F) / 1024F > 1.0f)) 
            {
                File.Copy(logFilePath, logFilePath + ".0", true);
                File.Delete(logFilePath);
            }                
                
            // After a rollover bFileExist is still true, so AppendText runs, and it creates the
            // file when it is missing.
            if (!bFileExist) 
            {
                using (StreamWriter sw1 = File.CreateText(logFilePath))
                {
                    Log(type, logMessage, sw1);
                }
            }
            else 
            {
                using (StreamWriter sw2 = File.AppendText(logFilePath))
                {
                    Log(type, logMessage, sw2);
                }
            }                
        }

        private static void Log(string type, string logMessage, TextWriter w)
        {                
            // A line reads like "14:05:09.123: -[v<version>] - ERROR --> message", with the
            // version taken from Utility.getVersion.
            w.WriteLine("{0:HH:mm:ss.fff}: -[v{1}] - {2} --> {3}", DateTime.Now, Utility.getVersion(), type, logMessage);            
        }
    }
}

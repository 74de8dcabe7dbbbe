/*
 * Wraps a local HTTP service on the loopback address. Each request method builds a GET URL and
 * waits up to 20 seconds for the reply. Most of them send an escaped file path as the query value,
 * pass the XML body through XMLtoDataSet and return one column from the first row. Two ports are
 * used, both read through Utility in the constructor: overlay status, web view, lock/unlock and
 * server status go to the service port, while conflict resolution, share links, direct links and
 * properties go to the UI port. A caught WebException is logged through SimpleLogger and turned
 * into a fallback value instead of being rethrown.
 */
using System;
using System.IO;
using System.Data;
using System.Net;

namespace CloudSyncExtension
{
    /// <summary>
    /// Holds only a host and ports fixed at construction, so one instance can issue any number of
    /// requests in any order; no method needs another to have run first.
    /// </summary>
    public class SyncAppServer
    {
        /// <summary>
        /// Loopback only, so the sync service must run on the same machine; every URL in this class
        /// is built on this host.
        /// </summary>
        private string m_host = "127.0.0.1";
        /// <summary>
        /// Overwritten in the constructor, which falls back to the same 34320 when the registry has
        /// no service port.
        /// </summary>
        private string m_port = "34320";
        /// <summary>
        /// Overwritten in the constructor, and getUIPortNum's own fallback is 34320 rather than
        /// this 34540, so with no registry entries both ports end up equal.
        /// </summary>
        private string m_ui_port = "34540";
        /// <summary>
        /// Replaced by the registry uimode value in the constructor; the as cast there yields null
        /// if the stored value is not a string.
        /// </summary>
        private string m_ui_mode = "wx";

        /// <summary>
        /// Reads the three settings from the current-user registry once, so a port changed later
        /// takes effect only in a new instance.
        /// </summary>
        public SyncAppServer()
        {
            m_ui_port = Utility.getUIPortNum();
            m_port = Utility.getServicePortNum();
            m_ui_mode = Utility.getUImode();
        }

        /// <summary>
        /// Parses an XML reply into the caller's DataSet, letting ReadXml infer tables and columns
        /// from the element structure, and returns false on any parse exception instead of
        /// throwing. The request methods below ignore this result and check table and row counts
        /// afterwards, which catches both unparsable and empty replies.
        /// </summary>
        public bool XMLtoDataSet(string xmlString, DataSet ds)
        {
            try
            {
                // StringReader lets ReadXml consume the reply that is already held in memory.
                StringReader sr = new StringReader(xmlString);
                ds.ReadXml(sr);
                return true;
            }
            catch (Exception)
            {
                ds = new DataSet();
                return false;
            }
        }

        /// <summary>
        /// Asks the service port for a path's overlay state and returns the status column of the
        /// first row. It returns the literal "none" when a WebException is caught or the reply has
        /// no rows; exceptions other than WebException reach the caller.
        /// </summary>
        public string getOverlayStatus(string path)
        {
            string serverResponse = null;

            // EscapeDataString encodes separators and spaces, so C:\My Docs becomes
            // C%3A%5CMy%20Docs and the whole path stays a single query value.
            string url = "http://" + m_host + ":" + m_port + "/getoverlaystatus?path=" + Uri.EscapeDataString(path);


            try
            {
                // WebRequest.Create picks the HTTP handler from the http scheme; only WebException
                // is caught below, so any other exception thrown here propagates.
                var request = WebRequest.Create(url);
                // 20000 ms is 20 seconds; a slow service surfaces as a WebException with Timeout
                // status and lands in the generic branch of the catch.
                request.Timeout = 20000;
                // The using block disposes the response once the whole body has been read into a
                // string.
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                // ProtocolError means the server answered with a non-success HTTP status; other
                // statuses such as ConnectFailure mean no usable reply arrived, for example when
                // nothing listens on the port.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        // The cast holds because the request uses the http scheme; 404 gets its
                        // own log text so it can be told apart from other status codes.
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        // Closing the error response releases the connection it holds, since it is
                        // not wrapped in a using block.
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                // Fallback overlay value for every caught request failure.
                return "none";
            }


            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            // Both counts are checked because an empty or unparsed reply yields no tables, and a
            // table with no rows would make Rows[0] throw.
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                // Only the first row is read; a DBNull value becomes an empty string, while a
                // reply without a status column makes the indexer throw, and that is not caught
                // here.
                return dataSet.Tables[0].Rows[0]["status"].ToString();

            }
            else
            {
                // The raw reply is logged so an unexpected format can be inspected.
                SimpleLogger.LogError("Unexpected Response for Overlay for " + path + " dumping " + serverResponse);
                return "none";
            }
        }

        /// <summary>
        /// Asks the UI port to resolve a conflict for the path and returns the result column of the
        /// first row; the empty string doubles as the value for any caught failure or empty reply.
        /// </summary>
        public string resolveConflict(string path)
        {
            string result = "";
            // Sent to m_ui_port rather than m_port, unlike the overlay query.
            string resolveconflicturl = "http://" + m_host + ":" + m_ui_port + "/resolveconflict?path=" + Uri.EscapeDataString(path);
            string serverResponse = null;
            try
            {
                var request = WebRequest.Create(resolveconflicturl);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                // Same status triage as getOverlayStatus; only the value returned afterwards
                // differs.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                // result is still empty at this point, so every caught failure yields an empty
                // string.
                return result;
            }


            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                // Only the result column of the first row is used; any other columns in the reply
                // are ignored.
                result = dataSet.Tables[0].Rows[0]["result"].ToString();
                return result;
            }
            else
            {
                SimpleLogger.LogError("Unexpected Response for resolveConflict for " + path + " dumping " + serverResponse);
                return result;
            }
        }
        /// <summary>
        /// Requests a share link for the path from the UI port and returns the url column, or an
        /// empty string on any caught failure or empty reply.
        /// </summary>
        public string getShareLink(string path)
        {
            string result = "";
            // Endpoint getsharelink; getDirectLink calls getsharedlink on the same port.
            string requestUrl = "http://" + m_host + ":" + m_ui_port + "/getsharelink?path=" + Uri.EscapeDataString(path);
            string serverResponse = null;
            try
            {
                var request = WebRequest.Create(requestUrl);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                return result;
            }

            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                // The link text is returned exactly as parsed, with no check of its form.
                result = dataSet.Tables[0].Rows[0]["url"].ToString();
                return result;
            }
            else
            {
                SimpleLogger.LogError("Unexpected Response for getShareLink for " + path + " dumping " + serverResponse);
                return result;
            }
        }
        /// <summary>
        /// Same flow as getShareLink against the getsharedlink endpoint, also reading the url
        /// column; only the endpoint and log text differ.
        /// </summary>
        public string getDirectLink(string path)
        {
            string result = "";
            string requestUrl = "http://" + m_host + ":" + m_ui_port + "/getsharedlink?path=" + Uri.EscapeDataString(path);
            string serverResponse = null;
            try
            {
                var request = WebRequest.Create(requestUrl);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                return result;
            }

            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                result = dataSet.Tables[0].Rows[0]["url"].ToString();
                return result;
            }
            else
            {
                SimpleLogger.LogError("Unexpected Response for getSharedLink for " + path + " dumping " + serverResponse);
                return result;
            }
        }

        /// <summary>
        /// Sends the path to the service port's viewwebfile endpoint and returns the result column
        /// of the reply, or an empty string on any caught failure or empty reply.
        /// </summary>
        public string viewFileInWeb(string path)
        {
            string result = "";
            string serverResponse = null;
            // Goes to m_port, unlike the link methods, which use the UI port.
            string requestUrl = "http://" + m_host + ":" + m_port + "/viewwebfile?path=" + Uri.EscapeDataString(path);
            try
            {
                var request = WebRequest.Create(requestUrl);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                return result;
            }
            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                result = dataSet.Tables[0].Rows[0]["result"].ToString();
                return result;
            }
            else
            {
                SimpleLogger.LogError("Unexpected Response for getShareLink for " + path + " dumping " + serverResponse);
                return result;
            }
        }
        /// <summary>
        /// One method serves both directions: lockOperation true calls /lock and false calls
        /// /unlock, with the same error handling and result parsing.
        /// </summary>
        public string lockUnlockFile(string path, bool lockOperation)
        {
            string result = "";
            string serverResponse = null;
            // The lock URL is built first and replaced only when unlocking, so lock is the default
            // request.
            string requestUrl = "http://" + m_host + ":" + m_port + "/lock?path=" + Uri.EscapeDataString(path);
            if (!lockOperation)
            {
                requestUrl = "http://" + m_host + ":" + m_port + "/unlock?path=" + Uri.EscapeDataString(path);
            }
            try
            {
                var request = WebRequest.Create(requestUrl);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                return result;
            }
            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                // The result column is returned as is; an empty string also comes back when the
                // request fails.
                result = dataSet.Tables[0].Rows[0]["result"].ToString();
                return result;
            }
            else
            {
                SimpleLogger.LogError("Unexpected Response for Lock/Unlock for " + path + " dumping " + serverResponse);
                return result;
            }
        }
        /// <summary>
        /// Fetches /status from the service port and loads the whole reply into the caller's
        /// DataSet instead of extracting one field. It returns false only when a WebException is
        /// caught; a reply that fails to parse still returns true.
        /// </summary>
        public bool getServerStatus(DataSet ds)
        {
            string serverResponse = null;

            // There is no path parameter, so the logs below use a fixed operation name instead.
            string url = "http://" + m_host + ":" + m_port + "/status";


            try
            {
                var request = WebRequest.Create(url);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for GetServerStatus with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unknown Status for GetServerStatus with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Request Response: for GetServerStatus with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Request Response: for GetServerStatus with Exception " + ex.Message);
                }
                ds = new DataSet();
                return false;
            }


            // The parse result is not checked, so true here means only that the HTTP call
            // completed.
            XMLtoDataSet(serverResponse, ds);
            return true;

        }
        /// <summary>
        /// Asks the UI port's properties endpoint about the path and returns the result column of
        /// the reply, or an empty string on any caught failure or empty reply.
        /// </summary>
        public string displayFileProperties(string path)
        {
            string result = "";
            string requestUrl = "http://" + m_host + ":" + m_ui_port + "/properties?path=" + Uri.EscapeDataString(path);
            string serverResponse = null;
            try
            {
                var request = WebRequest.Create(requestUrl);
                request.Timeout = 20000;
                using (WebResponse response = request.GetResponse())
                serverResponse = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response != null)
                    {
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            SimpleLogger.LogError("Request Response: 404 Not Found for " + path + " with Exception " + ex.Message);
                        }
                        else
                        {
                            SimpleLogger.LogError("Request Response: Unexpected HTTP Status Code for " + path + " with Exception " + ex.Message);
                        }
                        ex.Response.Close();

                    }
                    else
                    {
                        SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                    }
                }
                else
                {
                    SimpleLogger.LogError("Exception Handling Response for " + path + " with Exception " + ex.Message);
                }
                return result;
            }
            // Same parse-and-count check as the other UI-port calls.
            DataSet dataSet = new DataSet();
            XMLtoDataSet(serverResponse, dataSet);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                result = dataSet.Tables[0].Rows[0]["result"].ToString();
                return result;
            }
            else
            {
                SimpleLogger.LogError("Unexpected Response for Display Properties for " + path + " dumping " + serverResponse);
                return result;
            }
        }
    }
}

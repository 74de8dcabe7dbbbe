/*
 * Sends one web request with Basic credentials to the given URL and returns the response body
 * through result. Success returns true. Any exception, including a rejected certificate or a
 * failed status, is logged and yields an empty result and false, so the caller never sees it
 * thrown.
 */
using System;
using System.Net.Security;
using System.Net;
using System.IO;

namespace CloudSyncExtension
{   
    public class SecureIpcProxy
    {
        public static Boolean SecureIpcPost(string url, out string result)
        {
            try
            {
                Uri serverUri = new Uri(url);

                // Method is not set, so HttpWebRequest sends its default GET with no body.
                var request = (HttpWebRequest)WebRequest.Create(url);

                // This is a process-wide ServicePointManager setting. It is set before GetResponse
                // opens the connection and also applies to other requests in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                request.ServerCertificateValidationCallback
                    = delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate certificate
                    , System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
                    {
                        return (errors == SslPolicyErrors.None || serverUri.IsLoopback);
                    };

                // Basic authentication
                String username = "syncelectronui";
                String password = "<IPC_PASSWORD>";
                // The header value is "Basic " plus the Base64 of "username:password" as bytes in
                // the system default encoding.
                String encoded = System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(username + ":" + password));
                request.Headers["Authorization"] = "Basic " + encoded;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            result = reader.ReadToEnd();
                        }

                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                try
                {
                    SimpleLogger.LogError(String.Format("Exception: SecureIpcPost call to url {0} failed with message {1}", url, ex.Message));
                }
                catch (Exception)
                {
                    // A log that cannot be written still leaves the call failed, not thrown.
                }
                // An out parameter must be assigned on every path, so the failure path sets it to
                // empty.
                result = String.Empty;
                return false;
            }
        }
    }
}

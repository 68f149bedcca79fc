using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using brideTor.MsgDialoge;

namespace brideTor
{
    /// <summary>
    /// Prueft die Verbindung ins Internet und die Zertifikate der Server.
    /// </summary>
    public static class Internet
    {
        private const string LIZENZSERVER = "https://lic.vendor.example/";

        /// <summary>
        /// Ohne Adresse wird der Lizenz-Server geprueft; ist er nicht erreichbar, erscheint die Meldung KeinInternet.
        /// </summary>
        public static bool TesteInternetVerbindung(string url = null)
        {
            bool erreichbar = IstErreichbar(url ?? LIZENZSERVER);
            if (!erreichbar && url == null)
            {
                KeinInternet.ShowDialog();
            }
            return erreichbar;
        }

        private static bool IstErreichbar(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 10000;
                using (request.GetResponse())
                {
                }
                return true;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // der Server antwortet, wenn auch mit einem Fehlerstatus
                ex.Response.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bei einem Zertifikatsfehler wird gefragt; "Beenden" beendet das Programm, "OK" setzt die Verbindung fort.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Application.Current.Dispatcher.Invoke(() => FehlerSSLZertifikat.ShowDialog());
            }
            return true;
        }
    }
}

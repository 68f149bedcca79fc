// Stellvertreter für den Download des Lieferanten DraneRo (POST https://dranero.de/_download/stamm.php), den der
// Worker ImportArtikelBestand von RalvaVik abruft: liefert die ihm gegebene Bestandsliste (';'-getrennte CSV mit
// Kopfzeile, UTF-8) an eine Anfrage, deren Formularfelder ID, Token und Password den ihm gegebenen Zugangsdaten
// entsprechen und die File=alle verlangt; sonst eine leere Antwort.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace DraneRoDownload
{
    public class DraneRoDownload : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string id;
        private readonly string token;
        private readonly string passwort;

        /// <summary>
        /// Die Bestandsliste, die ausgeliefert wird (bei jeder Anfrage neu gelesen).
        /// </summary>
        public string Liste { get; set; } = "";

        /// <param name="adresse">z.B. http://127.0.0.1:56700/</param>
        public DraneRoDownload(string adresse, string id, string token, string passwort)
        {
            this.id = id;
            this.token = token;
            this.passwort = passwort;
            listener.Prefixes.Add(adresse);
            listener.Start();
            new Thread(Bediene) { IsBackground = true }.Start();
        }

        private void Bediene()
        {
            while (listener.IsListening)
            {
                HttpListenerContext kontext;
                try
                {
                    kontext = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                var anfrage = kontext.Request;
                if (anfrage.HttpMethod != "POST" || anfrage.Url.AbsolutePath != "/_download/stamm.php")
                {
                    kontext.Response.StatusCode = 404;
                    kontext.Response.Close();
                    continue;
                }
                Dictionary<string, string> formular;
                using (var leser = new StreamReader(anfrage.InputStream, Encoding.UTF8))
                {
                    formular = leser.ReadToEnd().Split('&').Select(f => f.Split(new[] { '=' }, 2))
                        .ToDictionary(f => WebUtility.UrlDecode(f[0]), f => f.Length > 1 ? WebUtility.UrlDecode(f[1]) : "");
                }
                string Feld(string name) => formular.TryGetValue(name, out string wert) ? wert : "";
                bool zugang = Feld("ID") == id && Feld("Token") == token && Feld("Password") == passwort && Feld("File") == "alle";
                byte[] daten = Encoding.UTF8.GetBytes(zugang ? Liste : "");
                kontext.Response.StatusCode = 200;
                kontext.Response.ContentType = "text/csv; charset=utf-8";
                kontext.Response.OutputStream.Write(daten, 0, daten.Length);
                kontext.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

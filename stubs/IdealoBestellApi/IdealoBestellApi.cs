// Stellvertreter für die Bestell-API von idealo: beantwortet die beiden Aufrufe des IdealoConnectors
// (POST /api/v2/oauth/token mit HTTP Basic, GET /api/v2/shops/{shopId}/new-orders mit Bearer-Token)
// aus dem Konto und den Bestellungen (JSON-Objekte als Text), die ihm gegeben werden.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace IdealoBestellApi
{
    public class IdealoBestellApi : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string clientId;
        private readonly string clientPasswort;
        private readonly string shopId;
        private readonly HashSet<string> tokens = new HashSet<string>();

        public List<string> Bestellungen { get; } = new List<string>();

        /// <param name="adresse">z.B. http://127.0.0.1:57100/</param>
        public IdealoBestellApi(string adresse, string clientId, string clientPasswort, string shopId)
        {
            this.clientId = clientId;
            this.clientPasswort = clientPasswort;
            this.shopId = shopId;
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
                int status;
                string antwort = Beantworte(kontext.Request, out status);
                byte[] daten = Encoding.UTF8.GetBytes(antwort);
                kontext.Response.StatusCode = status;
                kontext.Response.ContentType = "application/json";
                kontext.Response.OutputStream.Write(daten, 0, daten.Length);
                kontext.Response.Close();
            }
        }

        private string Beantworte(HttpListenerRequest anfrage, out int status)
        {
            string auth = anfrage.Headers["Authorization"] ?? "";
            string pfad = anfrage.Url.AbsolutePath;
            if (anfrage.HttpMethod == "POST" && pfad == "/api/v2/oauth/token")
            {
                string[] zugang = auth.StartsWith("Basic ")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2)
                    : new[] { "" };
                if (zugang[0] != clientId)
                {
                    status = 401;
                    return "{\"title\":\"Basic Auth Header has to contain a valid client id.\"}";
                }
                if (zugang.Length < 2 || zugang[1] != clientPasswort)
                {
                    status = 401;
                    return "{\"title\":\"Invalid client credentials.\"}";
                }
                string token = Guid.NewGuid().ToString("N");
                lock (tokens)
                {
                    // Tokens stay valid until disposal and never expire, and the token answer
                    // carries no expires_in. idealo's OAuth access tokens run out after a limited
                    // time.
                    tokens.Add(token);
                }
                status = 200;
                return "{\"access_token\":\"" + token + "\",\"token_type\":\"bearer\",\"shop_id\":" + shopId + "}";
            }
            bool gueltig;
            lock (tokens)
            {
                gueltig = auth.StartsWith("Bearer ") && tokens.Contains(auth.Substring(7));
            }
            if (!gueltig)
            {
                status = 401;
                return "{\"title\":\"Unauthorized\"}";
            }
            if (anfrage.HttpMethod == "GET" && pfad == "/api/v2/shops/" + shopId + "/new-orders")
            {
                status = 200;
                lock (Bestellungen)
                {
                    return "[" + string.Join(",", Bestellungen) + "]";
                }
            }
            status = 404;
            return "{\"title\":\"Not Found\"}";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

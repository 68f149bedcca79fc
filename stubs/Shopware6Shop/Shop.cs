// Stellvertreter für einen Shopware-6-Shop mit dem Plugin "sytavik ShopwareConnector": ein HttpListener auf
// 127.0.0.1, der die Admin-API bedient, die der v6-Client des ShopwareConnectors aufruft (OAuth-Token,
// Entitäten lesen/suchen/anlegen/ändern/löschen, Unterlisten wie order/{id}/lineItems, Statuswechsel der
// Bestellungen, Medien-Upload) und die Plugin-Routen y42/ping, y42/pong, y42/verbinde. Die Daten kommen
// aus dem, was der Test hineinlegt (Bestellungen, Währungen, Steuersätze, ...), und aus dem, was der
// Connector schickt. Unbekannte Zugangsdaten, fehlende Pflichtfelder und Verweise auf nicht vorhandene
// Entitäten werden wie von Shopware mit einer errors-Liste abgewiesen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shopware6Shop
{
    public class Shop : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly Dictionary<string, List<JObject>> entitaeten = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        private string kennung = "";
        private DateTime? letzterPing;

        /// <summary>Unterlisten je Entität: Name in der URL → Entität der Kinder und ihr Fremdschlüssel.</summary>
        private static readonly Dictionary<string, (string entitaet, string schluessel)> unterlisten = new Dictionary<string, (string, string)>
        {
            { "order/transactions", ("order-transaction", "orderId") },
            { "order/deliveries", ("order-delivery", "orderId") },
            { "order/lineItems", ("order-line-item", "orderId") },
            { "order/addresses", ("order-address", "orderId") },
            { "product/visibilities", ("product-visibility", "productId") },
            { "product/media", ("product-media", "productId") },
        };

        /// <summary>Felder, die auf eine andere Entität verweisen; der Verweis muss bestehen.</summary>
        private static readonly Dictionary<string, string> verweise = new Dictionary<string, string>
        {
            { "taxId", "tax" }, { "manufacturerId", "product-manufacturer" }, { "unitId", "unit" }, { "currencyId", "currency" },
            { "salesChannelId", "sales-channel" }, { "mediaId", "media" },
        };

        /// <summary>
        /// Each transition here starts from a single state. In Shopware's order state machine,
        /// cancel also works from in_progress and reopen also works from completed, so those calls
        /// fail with 400 here.
        /// </summary>
        private static readonly Dictionary<string, (string von, string nach, string name)> uebergaenge = new Dictionary<string, (string, string, string)>
        {
            { "process", ("open", "in_progress", "In Bearbeitung") },
            { "complete", ("in_progress", "completed", "Abgeschlossen") },
            { "cancel", ("open", "cancelled", "Abgebrochen") },
            { "reopen", ("cancelled", "open", "Offen") },
        };

        /// <summary>Jede beantwortete Anfrage als "METHODE /pfad".</summary>
        public List<string> Anfragen { get; } = new List<string>();

        public string Url { get; }

        public Shop(int port, string clientId, string clientSecret)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Lausche) { IsBackground = true }.Start();
        }

        /// <summary>Legt eine Entität an (z.B. "order", "currency") und gibt ihre Id zurück.</summary>
        public string Lege(string entitaet, object daten)
        {
            lock (entitaeten)
            {
                var obj = JObject.FromObject(daten);
                if (obj["id"] == null)
                    obj["id"] = Guid.NewGuid().ToString("N");
                Liste(entitaet).Add(obj);
                return (string)obj["id"];
            }
        }

        public JObject Hole(string entitaet, string id)
        {
            lock (entitaeten)
                return Liste(entitaet).FirstOrDefault(e => (string)e["id"] == id);
        }

        public List<JObject> Liste(string entitaet)
        {
            lock (entitaeten)
            {
                if (!entitaeten.ContainsKey(entitaet))
                    entitaeten[entitaet] = new List<JObject>();
                return entitaeten[entitaet];
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Lausche()
        {
            while (listener.IsListening)
            {
                HttpListenerContext kontext;
                try
                {
                    kontext = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Bediene(kontext));
            }
        }

        private void Bediene(HttpListenerContext kontext)
        {
            var anfrage = kontext.Request;
            byte[] inhalt;
            using (var ms = new MemoryStream())
            {
                anfrage.InputStream.CopyTo(ms);
                inhalt = ms.ToArray();
            }
            int status = 200;
            JToken antwort;
            try
            {
                lock (entitaeten)
                {
                    Anfragen.Add(anfrage.HttpMethod + " " + anfrage.Url.AbsolutePath);
                    antwort = Beantworte(anfrage, inhalt, ref status);
                }
            }
            catch (Exception ex)
            {
                var f = ex as ShopFehler ?? new ShopFehler(500, "FRAMEWORK__INVALID_REQUEST", "Internal Server Error", ex.Message);
                status = f.Status;
                antwort = new JObject { ["errors"] = new JArray(new JObject { ["code"] = f.Code, ["status"] = f.Status.ToString(), ["title"] = f.Titel, ["detail"] = f.Message, ["source"] = new JObject { ["pointer"] = f.Zeiger } }) };
            }
            kontext.Response.StatusCode = status;
            if (antwort != null)
            {
                byte[] daten = System.Text.Encoding.UTF8.GetBytes(antwort.ToString(Formatting.None));
                kontext.Response.ContentType = "application/json";
                kontext.Response.OutputStream.Write(daten, 0, daten.Length);
            }
            kontext.Response.Close();
        }

        private JToken Beantworte(HttpListenerRequest anfrage, byte[] inhalt, ref int status)
        {
            string pfad = anfrage.Url.AbsolutePath.TrimEnd('/');
            string methode = anfrage.HttpMethod;
            if (!pfad.StartsWith("/api/"))
                throw new ShopFehler(404, "FRAMEWORK__ROUTE_NOT_FOUND", "Not Found", "Unbekannter Pfad " + pfad);
            if (pfad == "/api/oauth/token" && methode == "POST")
                return Token(JObject.Parse(System.Text.Encoding.UTF8.GetString(inhalt)));

            string token = (anfrage.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            if (!tokens.ContainsKey(token) || tokens[token] < DateTime.UtcNow)
                throw new ShopFehler(401, "9", "Unauthorized", "Invalid or missing auth");

            string[] teile = pfad.Substring(5).Split('/');
            JToken body = inhalt.Length > 0 && anfrage.ContentType != null && anfrage.ContentType.StartsWith("application/json")
                ? JToken.Parse(System.Text.Encoding.UTF8.GetString(inhalt)) : null;
            bool detail = anfrage.QueryString["_response"] == "detail";

            if (teile[0] == "y42")
                return Plugin(teile[1], body);
            if (teile[0] == "_action" && teile[1] == "order" && teile.Length == 5 && methode == "POST")
                return Statuswechsel(teile[2], teile[4]);
            if (teile[0] == "_action" && teile[1] == "media" && teile.Length == 4 && methode == "POST")
            {
                status = 204;
                LadeHoch(teile[2], anfrage, inhalt);
                return null;
            }
            if (teile[0] == "search" && teile.Length == 2 && methode == "POST")
                return Suche(teile[1], (JObject)body ?? new JObject());

            string entitaet = teile[0];
            // Query parameters such as limit and page are ignored, and every stored entity comes
            // back in one answer. Shopware pages this list.
            if (teile.Length == 1 && methode == "GET")
                return new JObject { ["total"] = Liste(entitaet).Count, ["data"] = new JArray(Liste(entitaet)) };
            if (teile.Length == 1 && methode == "POST")
            {
                string id = Schreibe(entitaet, null, (JObject)body);
                status = detail ? 200 : 204;
                return detail ? new JObject { ["data"] = Hole(entitaet, id) } : null;
            }
            JObject obj = Hole(entitaet, teile[1]) ?? throw new ShopFehler(404, "FRAMEWORK__ENTITY_NOT_FOUND", "Not Found", entitaet + " mit der Id " + teile[1] + " gibt es nicht.");
            if (teile.Length == 2 && methode == "GET")
                return new JObject { ["data"] = obj };
            if (teile.Length == 2 && methode == "PATCH")
            {
                Schreibe(entitaet, obj, (JObject)body);
                status = 204;
                return null;
            }
            if (teile.Length == 2 && methode == "DELETE")
            {
                // Only the entity itself is removed. Child rows in other lists, such as
                // order-line-item or product-category, stay behind, whereas Shopware deletes them
                // along with the parent.
                Liste(entitaet).Remove(obj);
                status = 204;
                return null;
            }
            if (entitaet == "product" && teile[2] == "categories")
            {
                var zuordnungen = Liste("product-category").Where(z => (string)z["productId"] == teile[1]).ToList();
                if (methode == "DELETE" && teile.Length == 4)
                {
                    var zuordnung = zuordnungen.FirstOrDefault(z => (string)z["categoryId"] == teile[3]) ?? throw new ShopFehler(404, "FRAMEWORK__ENTITY_NOT_FOUND", "Not Found", "Die Kategorie ist dem Produkt nicht zugeordnet.");
                    Liste("product-category").Remove(zuordnung);
                    status = 204;
                    return null;
                }
                var kategorien = zuordnungen.Select(z => Hole("category", (string)z["categoryId"])).ToList();
                return new JObject { ["total"] = kategorien.Count, ["data"] = new JArray(kategorien) };
            }
            if (teile.Length == 3 && methode == "GET" && unterlisten.TryGetValue(entitaet + "/" + teile[2], out var unterliste))
            {
                var kinder = Liste(unterliste.entitaet).Where(k => (string)k[unterliste.schluessel] == teile[1]).ToList();
                return new JObject { ["total"] = kinder.Count, ["data"] = new JArray(kinder) };
            }
            throw new ShopFehler(404, "FRAMEWORK__ROUTE_NOT_FOUND", "Not Found", "Unbekannter Pfad " + pfad);
        }

        private JObject Token(JObject login)
        {
            // Only the client_credentials grant is accepted. Shopware also issues tokens for the
            // password and refresh_token grants, which get a 401 here.
            if ((string)login["grant_type"] != "client_credentials" || (string)login["client_id"] != clientId || (string)login["client_secret"] != clientSecret)
                throw new ShopFehler(401, "10", "The user credentials were incorrect.", "The user credentials were incorrect.");
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.AddSeconds(600);
            return new JObject { ["token_type"] = "Bearer", ["expires_in"] = 600, ["access_token"] = token };
        }

        private JObject Plugin(string route, JToken body)
        {
            switch (route)
            {
                case "ping":
                    letzterPing = DateTime.UtcNow;
                    return new JObject { ["data"] = new JObject { ["zeit"] = letzterPing } };
                case "pong":
                    int differenz = letzterPing == null ? -1 : (int)(DateTime.UtcNow - letzterPing.Value).TotalSeconds;
                    return new JObject { ["data"] = new JObject { ["kennung"] = kennung, ["differenz_sek"] = differenz } };
                case "verbinde":
                    kennung = (string)body?["kennung"] ?? throw new ShopFehler(400, "VIOLATION::IS_BLANK_ERROR", "Constraint violation error", "kennung fehlt.", "/kennung");
                    return new JObject { ["data"] = new JObject { ["id"] = kennung } };
            }
            throw new ShopFehler(404, "FRAMEWORK__ROUTE_NOT_FOUND", "Not Found", "Unbekannte Plugin-Route " + route);
        }

        private JObject Statuswechsel(string orderId, string uebergang)
        {
            JObject order = Hole("order", orderId) ?? throw new ShopFehler(404, "FRAMEWORK__ENTITY_NOT_FOUND", "Not Found", "order mit der Id " + orderId + " gibt es nicht.");
            string aktuell = (string)order["stateMachineState"]?["technicalName"];
            if (!uebergaenge.TryGetValue(uebergang, out var u) || u.von != aktuell)
                throw new ShopFehler(400, "SYSTEM__ILLEGAL_STATE_TRANSITION", "Bad Request", "Der Übergang " + uebergang + " ist aus dem Status " + aktuell + " nicht möglich.");
            var neu = new JObject { ["id"] = Guid.NewGuid().ToString("N"), ["technicalName"] = u.nach, ["name"] = u.name };
            order["stateMachineState"] = neu;
            return neu;
        }

        private void LadeHoch(string mediaId, HttpListenerRequest anfrage, byte[] inhalt)
        {
            JObject media = Hole("media", mediaId) ?? throw new ShopFehler(404, "FRAMEWORK__ENTITY_NOT_FOUND", "Not Found", "media mit der Id " + mediaId + " gibt es nicht.");
            string name = anfrage.QueryString["fileName"], endung = anfrage.QueryString["extension"];
            if (inhalt.Length == 0)
                throw new ShopFehler(400, "CONTENT__MEDIA_EMPTY_FILE", "Bad Request", "Die Datei ist leer.");
            if (Liste("media").Any(m => m != media && (string)m["fileName"] == name && (string)m["fileExtension"] == endung))
                throw new ShopFehler(500, "CONTENT__MEDIA_DUPLICATED_FILE_NAME", "Internal Server Error", "Eine Datei mit dem Namen " + name + "." + endung + " gibt es schon.");
            media["fileName"] = name;
            media["fileExtension"] = endung;
            media["mimeType"] = anfrage.ContentType;
            media["fileSize"] = inhalt.Length;
            // Nothing is served at this url, because every path outside /api answers 404 here. In
            // Shopware, the uploaded file can be fetched from the media url.
            media["url"] = Url + "/media/" + name + "." + endung;
        }

        private JObject Suche(string entitaet, JObject kriterien)
        {
            IEnumerable<JObject> treffer = Liste(entitaet).Where(e => (kriterien["filter"] ?? new JArray()).All(f => Passt(e, f)));
            foreach (var sortierung in (kriterien["sort"] ?? new JArray()).Reverse())
            {
                Func<JObject, string> wert = e => e.SelectToken((string)sortierung["field"])?.ToString(Formatting.None);
                // Values are sorted as their JSON text with ordinal comparison, so numbers sort by
                // their digits, for example 10 before 9. Shopware sorts numeric fields by value.
                treffer = (string)sortierung["order"] == "DESC" ? treffer.OrderByDescending(wert, StringComparer.Ordinal) : treffer.OrderBy(wert, StringComparer.Ordinal);
            }
            var liste = treffer.ToList();
            int limit = (int?)kriterien["limit"] ?? 500, seite = (int?)kriterien["page"] ?? 1;
            var felder = kriterien["includes"]?[entitaet]?.Select(f => (string)f).ToList();
            var daten = liste.Skip((seite - 1) * limit).Take(limit)
                .Select(e => felder == null ? e : new JObject(e.Properties().Where(p => felder.Contains(p.Name))));
            return new JObject { ["total"] = liste.Count, ["data"] = new JArray(daten) };
        }

        private static bool Passt(JObject e, JToken filter)
        {
            var teile = (filter["queries"] ?? new JArray()).Select(q => Passt(e, q));
            switch ((string)filter["type"])
            {
                case "equals":
                    JToken wert = e.SelectToken((string)filter["field"]);
                    // A field that is missing or null never matches, not even a filter whose value
                    // is null. In Shopware, an equals filter with a null value selects the rows
                    // where the field is null.
                    return wert != null && wert.Type != JTokenType.Null && wert.ToString() == filter["value"].ToString();
                case "multi":
                    return (string)filter["operator"] == "OR" ? teile.Any(t => t) : teile.All(t => t);
            }
            // Only equals and multi are understood. Shopware's other filter types, such as
            // contains, equalsAny, range or not, are rejected here with a 400.
            throw new ShopFehler(400, "FRAMEWORK__INVALID_FILTER_QUERY", "Bad Request", "Unbekannter Filter " + filter["type"]);
        }

        /// <summary>
        /// Legt an (obj null) oder ändert. Die Zuordnungen eines Produkts (visibilities, media, categories)
        /// werden als eigene Entitäten gespeichert wie in Shopware.
        /// </summary>
        private string Schreibe(string entitaet, JObject obj, JObject daten)
        {
            if (daten == null)
                throw new ShopFehler(400, "FRAMEWORK__INVALID_REQUEST", "Bad Request", "Der Inhalt fehlt.");
            PruefeVerweise(daten, "");
            if (entitaet == "product")
            {
                string[] pflicht = obj == null ? new[] { "name", "productNumber", "taxId", "price", "stock" } : new string[0];
                foreach (string feld in pflicht.Where(f => daten[f] == null || daten[f].Type == JTokenType.Null))
                    throw new ShopFehler(400, "VIOLATION::IS_BLANK_ERROR", "Constraint violation error", "This value should not be blank.", "/0/" + feld);
                string nummer = (string)daten["productNumber"];
                if (nummer != null && Liste("product").Any(p => p != obj && (string)p["productNumber"] == nummer))
                    throw new ShopFehler(400, "CONTENT__DUPLICATE_PRODUCT_NUMBER", "Bad Request", "Die Produktnummer " + nummer + " ist schon vergeben.", "/0/productNumber");
            }
            var zuordnungen = new Dictionary<string, JToken>();
            foreach (string name in new[] { "visibilities", "media", "categories" })
            {
                if (entitaet == "product" && daten[name] != null)
                {
                    zuordnungen[name] = daten[name];
                    daten.Remove(name);
                }
            }
            if (obj == null)
            {
                // A new entity always gets a fresh id, and the id in the body is skipped when the
                // fields are copied. Shopware uses a given id, so a child such as a visibility
                // sent again with its id becomes a second row here.
                obj = new JObject { ["id"] = Guid.NewGuid().ToString("N") };
                Liste(entitaet).Add(obj);
            }
            foreach (var p in daten.Properties().Where(p => p.Name != "id"))
                obj[p.Name] = p.Value.DeepClone();
            string id = (string)obj["id"];
            foreach (var z in zuordnungen)
            {
                foreach (JObject kind in z.Value)
                {
                    if (z.Key == "categories")
                    {
                        if (Hole("category", (string)kind["id"]) == null)
                            throw new ShopFehler(400, "FRAMEWORK__ENTITY_NOT_FOUND", "Not Found", "category mit der Id " + kind["id"] + " gibt es nicht.", "/0/categories");
                        if (!Liste("product-category").Any(k => (string)k["productId"] == id && (string)k["categoryId"] == (string)kind["id"]))
                            Lege("product-category", new { productId = id, categoryId = (string)kind["id"] });
                    }
                    else
                    {
                        kind["productId"] = id;
                        Schreibe(z.Key == "media" ? "product-media" : "product-visibility", null, kind);
                    }
                }
            }
            return id;
        }

        private void PruefeVerweise(JToken daten, string zeiger)
        {
            foreach (var p in daten.Children<JProperty>())
            {
                if (verweise.TryGetValue(p.Name, out string ziel) && p.Value.Type == JTokenType.String && Hole(ziel, (string)p.Value) == null)
                    throw new ShopFehler(400, "FRAMEWORK__WRITE_FOREIGN_KEY", "Bad Request", ziel + " mit der Id " + p.Value + " gibt es nicht.", zeiger + "/" + p.Name);
                if (p.Value.Type == JTokenType.Object)
                    PruefeVerweise(p.Value, zeiger + "/" + p.Name);
                if (p.Value.Type == JTokenType.Array)
                    for (int i = 0; i < ((JArray)p.Value).Count; i++)
                        PruefeVerweise(p.Value[i], zeiger + "/" + p.Name + "/" + i);
            }
        }

        private class ShopFehler : Exception
        {
            public int Status { get; }
            public string Code { get; }
            public string Titel { get; }
            public string Zeiger { get; }

            public ShopFehler(int status, string code, string titel, string text, string zeiger = null) : base(text)
            {
                Status = status;
                Code = code;
                Titel = titel;
                Zeiger = zeiger;
            }
        }
    }
}

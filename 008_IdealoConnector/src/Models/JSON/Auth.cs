namespace IdealoConnector.Models.JSON
{
    /// <summary>
    /// Antwort von POST /api/v2/oauth/token: Token und Shop-Id, bei einem Fehler nur title.
    /// </summary>
    public class Auth
    {
        public string access_token { get; set; }
        public string shop_id { get; set; }
        public string title { get; set; }
    }
}

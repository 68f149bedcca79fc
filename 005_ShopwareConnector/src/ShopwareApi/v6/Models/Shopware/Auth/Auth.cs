/*
 * Two data shapes for token authentication: Auth holds a token response, and Login holds client
 * credentials whose grant type is fixed.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Auth
{
    class Auth
    {
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }

    class Login
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        /// <summary>
        /// Read-only and constant, so every Login asks for client_credentials.
        /// </summary>
        public string grant_type { get {
                return "client_credentials"; 
            } }

    }
}

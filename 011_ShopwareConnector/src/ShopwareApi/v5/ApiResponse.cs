/*
 * Envelope of the API's JSON replies: payload, outcome flag, error text.
 */
namespace ShopwareConnector.ShopwareApi.v5
{
    public class ApiResponse<TData>
    {
        public TData data;
        public bool success;
        public string message;
    }
}

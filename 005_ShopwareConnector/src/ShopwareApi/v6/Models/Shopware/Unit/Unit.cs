/*
 * Unit entity with a name and a short code; its CustomFields type has no members.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Unit
{

    public class Unit : BaseWithId
    {
        public string name { get; set; }
        public string shortCode { get; set; }
        public CustomFields customFields { get; set; }

    }

    public class CustomFields : Base
    {

    }
}

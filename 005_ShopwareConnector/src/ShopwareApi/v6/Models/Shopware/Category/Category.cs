/*
 * Category entity with a name, a breadcrumb list of path names, a type, and a nested CustomFields
 * object holding two custom string fields.
 */
using System.Collections.Generic;

namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.Category
{


    public class CustomFields : Base
    {
        public string muv_y42_kategorie_kennung_kategorie { get; set; }
        public string muv_y42_kategorie_kennung_artikel { get; set; }
    }

    public class Category : BaseWithId
    {
        public string name { get; set; }
        public List<string> breadcrumb { get; set; }
        public string type { get; set; }
        public CustomFields customFields { get; set; }
    }
}

/*
 * Product API resource with a lookup of a single product by its product number.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;
using System.Collections.Generic;
using brideTor;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class Product : BaseResource<Models.Shopware.Product.Product> { 
        public Product(ApiClient client) : base(client) { 
            this.resourceUrl = "product";
        }

        public Models.Shopware.Product.Product GetByProductNumber(string nr) {
            // Search body with a single equals filter on productNumber; the first hit is returned,
            // or null when Search yields null or no hits.
            string q = @"
            {
              ""filter"": [
                { ""type"": ""equals"", ""field"": ""productNumber"", ""value"": """ + nr + @"""}
              ]
            }";

            List<Models.Shopware.Product.Product> suchergebnis = Search(q);
            if (suchergebnis != null && suchergebnis.Count > 0) {
                return suchergebnis[0];
            }
            return null;
        }
    }
}

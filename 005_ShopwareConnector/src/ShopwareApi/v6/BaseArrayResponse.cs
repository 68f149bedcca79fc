/*
 * Envelope for list responses: data holds the entities, total a count, and errors any API errors
 * that BaseResource checks.
 */
using System.Collections.Generic;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Error;

namespace ShopwareConnector.ShopwareApi.v6
{
    public class BaseArrayResponse<TModel>
    {
        public List<TModel> data;
        public int total;
        public List<Error> errors;
    }
}

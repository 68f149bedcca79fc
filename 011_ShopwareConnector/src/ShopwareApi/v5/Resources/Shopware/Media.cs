/*
 * Media resource at media; Update requires an id and PUTs to media/{id}. Because the model fields
 * are nullable and serialization ignores nulls, only the fields set on the given Media are sent.
 */
using System;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Media;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
    public class Media:BaseResource<Models.Shopware.Media.Media>
    {
        public Media(RestSharp.IRestClient client) : base(client)
        {
            resourceUrl = "media";
        }

        public void Update(Models.Shopware.Media.Media media)
        {
            if (media.id != null)
            {
                var response = ExecuteUpdate(media, media.id.ToString());
            } else
            {
                throw new Exception("Minimum required fields for media update: media.id");
            }
        }
    }
}

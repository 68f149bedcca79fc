/*
 * Reads the version endpoint: Get() calls the base Get with an empty id, so the request goes to
 * version with no path segment.
 */
using System;
using RestSharp;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Version;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Version : BaseResource<Models.Shopware.Version.Version>
	{
		public Version(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "version";
		}

		public Models.Shopware.Version.Version Get()
		{
            try
            {
                return Get("");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
	}
}

/*
 * Reads the pong endpoint: Get() fetches y42sc-pong with no id and returns the deserialized reply.
 */
using System;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Plugin
{
	public class Pong : BaseResource<Models.Plugin.Pong>
	{
		public Pong(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "y42sc-pong";
		}

		public Models.Plugin.Pong Get()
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

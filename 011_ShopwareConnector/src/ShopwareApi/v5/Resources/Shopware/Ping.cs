/*
 * Ping resource at y42sc-ping. Add() posts a null entity, which Json.NET serializes as the literal
 * null, and discards the returned id.
 */
using System;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Ping : BaseResource<Models.Plugin.Ping>
	{
		public Ping(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "y42sc-ping";
		}

		public void Add()
		{
            try
            {
                base.Add(null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
	}
}

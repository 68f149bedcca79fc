/*
 * Posts a Verbinde body to y42sc-verbinde. Add(string) wraps the given string in kennung and calls
 * the base Add, discarding the returned id; failures are rethrown.
 */
using System;
using ShopwareConnector.ShopwareApi.v5.Models.Plugin;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Plugin
{
    public class Verbinde : BaseResource<Models.Plugin.Verbinde>
	{
		public Verbinde(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "y42sc-verbinde";
		}

		public void Add(string instkennung)
		{
            try
            {
                var data = new Models.Plugin.Verbinde()
                {
                    kennung = instkennung
                };
                Add(data);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
		}
		
	}
}

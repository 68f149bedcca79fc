/*
 * Order resource at orders. It adds a date-filtered read and declares parameterless Add and Delete
 * methods that throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Order;
using RestSharp;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Order : BaseResource<Models.Shopware.Order.Order>
	{
		public Order(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "orders";
		}
		public List<Models.Shopware.Order.Order> GetAllAfterOrderDateTime(DateTime orderDate)
		{
			// The date rides in the key and the filter marker in the value; Execute recognises the
			// marker and sends the date as filter[0][value] with >=. The DateTime is formatted as
			// yyyy-MM-dd HH:mm:ss, and limit 9000 goes out as a query parameter.
			List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>()
			{
				new KeyValuePair<string, string>(orderDate.ToString("yyyy-MM-dd HH:mm:ss"), "?filter[0][property]=orderTime&filter[0][expression]=%3E%3D&filter[0][value]="),
				new KeyValuePair<string, string>("limit", "9000")
			};

			string getResult = Execute(resourceUrl, Method.GET, parameters);
			var res = ConvertResponseStringToObject<List<Models.Shopware.Order.Order>>(getResult);
			if (!res.success)
			{
				throw new Exception(res.message);
			}
			return res.data;
		}

		public void Add()
		{
			throw new NotImplementedException("Das Hinzufügen von Bestellungen per API ist nicht möglich.");
		}

		public void Delete()
		{
			throw new NotImplementedException("Das Löschen von Bestellungen per API ist nicht möglich.");
		}
	}
}

/*
 * Category resource at categories, which adds name checks before Add and Update and routes Update
 * through the entity's own id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Category;
using RestSharp;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Category : BaseResource<Models.Shopware.Category.Category>
	{
		public Category(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "categories";
		}

		/// <summary>
		/// Reads through ApiRequestExecutor rather than the base Execute path, so the base
		/// empty-reply and HTML checks and the logging do not run here; the list is taken from
		/// data.
		/// </summary>
		public List<Models.Shopware.Category.Category> GetAll()
        {
            var request = new ApiRequest(resourceUrl, Method.GET);
            var exec = new ApiRequestExecutor();
            var result = exec.Execute<List<Models.Shopware.Category.Category>>(Client, request);

            return result.data;
        }

		public int? Add(Models.Shopware.Category.Category category)
		{
			if (category.name != null)
			{
				return base.Add(category);
			} else
			{
				throw new Exception("Minimum required fields for category add: category.name");
			}
		}

		public void Update(Models.Shopware.Category.Category category)
		{
			// Both id and name are required; the id becomes the {id} segment of the PUT.
			if (category.id != null && category.name != null)
			{
				var response = ExecuteUpdate(category, category.id.ToString());
			} else
			{
				throw new Exception("Minimum required fields for article update: category.id, category.name");
			}
		}

		/// <summary>
		/// Converts the int id to the string that the base Delete expects.
		/// </summary>
		public void Delete(int id)
		{
			Delete(id.ToString());
		}
	}
}

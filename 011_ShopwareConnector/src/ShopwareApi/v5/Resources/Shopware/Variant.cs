/*
 * Variant resource at variants on the Article Detail model: a plain Add, an Update that PUTs to
 * variants/{id}, and lookup by order number.
 */
using System;
using System.Text.RegularExpressions;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Article;
using RestSharp;
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Resources.Shopware
{
	public class Variant : BaseResource<Detail>
	{
		public Variant(RestSharp.IRestClient client) : base(client)
		{
			resourceUrl = "variants";
		}

		public int? Add(Models.Shopware.Article.Detail article)
		{
			return base.Add(article);
		}

		public void Update(Models.Shopware.Article.Detail article)
		{
			if (article.id != null)
			{
				// An empty option list is set to null, so null-ignoring serialization leaves
				// configuratorOptions out of the PUT body instead of sending an empty array.
				if (article.configuratorOptions.Count == 0) article.configuratorOptions = null;
                var res = ExecuteUpdate(article, article.id.ToString());
            } else
			{
				throw new Exception("Minimum required fields for article update: article.id, article.name, article.mainDetail.number, article.supplier.name, article.tax.tax");
			}
		}

		public Detail GetByOrdernumber(string ordernumber)
		{
            // Sonderzeichen ersetzen
            ordernumber = Regex.Replace(ordernumber, @"[^a-zA-Z0-9-_. ]", "-");

            // Characters other than letters, digits, -, _, . and space become -. Example: AB/12
            // becomes AB-12 and is fetched as variants/AB-12 with useNumberAsId=true.
            return Get(ordernumber + "?useNumberAsId=true");
		}

	}
}

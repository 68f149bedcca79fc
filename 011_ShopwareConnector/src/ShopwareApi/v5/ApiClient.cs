/*
 * Entry point to the shop's REST API. The constructor builds one RestClient rooted at url + "/api"
 * and attaches credentials to it. Each resource has its own getter. A getter creates its resource
 * object on the first call, binds it to that client and caches it in a field. Repeated calls on
 * the same ApiClient therefore return the same instance, and all resources send their requests
 * through one client and authenticator.
 */
using RestSharp;
using RestSharp.Authenticators;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware;
using ShopwareConnector.ShopwareApi.v5.Resources.Shopware;
using System;
using System.Linq;

namespace ShopwareConnector.ShopwareApi.v5
{
	public class ApiClient
	{
		private readonly string url;
		private readonly string username;
		private readonly string token;

		/// <summary>
		/// Shared by every resource created below; resources send through it instead of building
		/// their own client.
		/// </summary>
		private readonly RestClient client;

		/// <summary>
		/// Cached resource instances, each null until its matching getter first runs.
		/// </summary>
		private Resources.Shopware.Article articleResource;
		private Resources.Shopware.Variant variantResource;
		private Resources.Shopware.Category categoryResource;
		private Resources.Shopware.Order orderResource;
		private Resources.Shopware.Supplier supplierResource;
		private Resources.Shopware.Version versionResource;

		private Resources.Shopware.Ping pingResource;
		private Resources.Plugin.Pong pongResource;
		private Resources.Plugin.Verbinde verbindeResource;

		private Resources.Shopware.Unit unitsResource;
		private Resources.Shopware.Media mediaResource;

		public ApiClient(string url, string username, string token)
		{
			this.url = url;
			this.username = username;
			this.token = token;

			// Resources append their relative paths to this root, so Category's "categories"
			// resolves to <url>/api/categories; the url is used exactly as given.
			client = new RestClient(url + "/api");
			// Resolves to the DigestAuthenticator declared in this namespace, which puts the
			// username and token on each request as network credentials.
			client.Authenticator = new DigestAuthenticator(username, token);
		}

		/// <summary>
		/// Every getter below follows the same lazy pattern: build on the first call with the
		/// shared client, then return the cached instance.
		/// </summary>
		public Resources.Shopware.Article GetArticleResource()
		{
			if (articleResource == null)
			{
				articleResource = new Resources.Shopware.Article(client);
			}
			return articleResource;
		}

		public Resources.Shopware.Variant GetVariantResource()
		{
			if (variantResource == null)
			{
				variantResource = new Resources.Shopware.Variant(client);
			}
			return variantResource;
		}

		public Resources.Shopware.Category GetCategoryResource()
		{
			if (categoryResource == null)
			{
				categoryResource = new Resources.Shopware.Category(client);
			}
			return categoryResource;
		}

		public Resources.Shopware.Order GetOrderResource()
		{
			if (orderResource == null)
			{
				orderResource = new Resources.Shopware.Order(client);
			}
			return orderResource;
		}

		public Resources.Shopware.Supplier GetSupplierResource()
		{
			if (supplierResource == null)
			{
				supplierResource = new Resources.Shopware.Supplier(client);
			}
			return supplierResource;
		}

		public Resources.Shopware.Version GetVersionResource()
		{
			if (versionResource == null)
			{
				versionResource = new Resources.Shopware.Version(client);
			}
			return versionResource;
		}

		public Resources.Shopware.Ping GetPingResource()
		{
			if (pingResource == null)
			{
				pingResource = new Resources.Shopware.Ping(client);
			}
			return pingResource;
		}

		public Resources.Plugin.Pong GetPongResource()
		{
			if (pongResource == null)
			{
				pongResource = new Resources.Plugin.Pong(client);
			}
			return pongResource;
		}

		public Resources.Plugin.Verbinde GetVerbindeResource()
		{
			if (verbindeResource == null)
			{
				verbindeResource = new Resources.Plugin.Verbinde(client);
			}
			return verbindeResource;
		}

		public Resources.Shopware.Unit GetUnitsResource()
		{
			if (unitsResource == null)
			{
				unitsResource = new Resources.Shopware.Unit(client);
			}
			return unitsResource;
		}

		public Resources.Shopware.Media GetMediaResource()
		{
			if (mediaResource == null)
			{
				mediaResource = new Resources.Shopware.Media(client);
			}
			return mediaResource;
		}
	}
}

/*
 * Holds only the inherited id and adds no fields of its own.
 */
using Newtonsoft.Json;
using ShopwareConnector.ShopwareApi.v5.Models.Shopware.Link;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Link
{
	public class Link : BaseWithId
	{
			
	}
}

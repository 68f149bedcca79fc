/*
 * Entity with no fields of its own beyond the inherited id.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Download
{
	public class Download : BaseWithId
	{
	}
}

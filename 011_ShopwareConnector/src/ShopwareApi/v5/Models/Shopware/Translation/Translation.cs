/*
 * Carries only the inherited id, with no fields of its own.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Translation
{
	public class Translation : BaseWithId
	{
	}
}

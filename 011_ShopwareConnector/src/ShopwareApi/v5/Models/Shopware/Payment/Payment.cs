/*
 * Payment method read from the API. Its fields are non-nullable, so a missing key reads as 0 or
 * false; debitPercent is held as a float.
 */
using Newtonsoft.Json;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Payment
{
	public class Payment : BaseWithId
	{
		public string name;
		public string description;
		public string template;
		public bool hide;
		public string additionalDescription;
		public float debitPercent;
		public int surcharge;
		public string surchargeString;
		public int position;
		public bool active;
		public bool esdActive;
		public bool mobileInactive;
		public int pluginId;
	}
}

/*
 * Version reply; not derived from BaseWithId, it carries its own success flag.
 */
using System;

namespace ShopwareConnector.ShopwareApi.v5.Models.Shopware.Version
{
	public class Version
	{
		public string version;
		public string revision;
		public bool success;
	}
}

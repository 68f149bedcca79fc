/*
 * Resource classes for the "y42/..." plugin paths, each a thin wrapper over the generic calls of
 * BaseResource. Verbinde posts an identifier in a Verbinde model, Pong reads one Pong entity from
 * its collection path, and Ping posts an empty entity. All three rethrow whatever the base methods
 * throw.
 */
using RestSharp;
using System;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Plugin
{
    public class Verbinde : BaseResource<Models.Plugin.Verbinde>
    {
        public Verbinde(ApiClient client) : base(client)
        {
            resourceUrl = "y42/verbinde";
        }

        /// <summary>
        /// Wraps instkennung in the model's kennung field and posts it. The id returned by base.Add
        /// is discarded.
        /// </summary>
        public void Add(string instkennung)
        {
            try
            {
                Models.Plugin.Verbinde data = new Models.Plugin.Verbinde { kennung = instkennung};
                base.Add(data);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}

namespace ShopwareConnector.ShopwareApi.v6.Resources.Plugin
{
    public class Pong : BaseResource<Models.Plugin.Pong>
    {
        public Pong(ApiClient client) : base(client)
        {
            resourceUrl = "y42/pong";
        }
        /// <summary>
        /// The empty id makes base.Get request the bare "y42/pong" path.
        /// </summary>
        public Models.Plugin.Pong Get()
        {
            try
            {
                return base.Get("");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}

namespace ShopwareConnector.ShopwareApi.v6.Resources.Plugin
{
    public class Ping : BaseResource<Models.Plugin.Ping>
    {
        public Ping(ApiClient client) : base(client)
        {
            resourceUrl = "y42/ping";
        }

        /// <summary>
        /// Passing null serializes to a JSON null body posted to "y42/ping". The returned id is
        /// ignored.
        /// </summary>
        public void Add()
        {
            try
            {
                base.Add(null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}

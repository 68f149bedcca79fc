/*
 * Wraps the default Dapper SimpleCRUD table name resolver and redirects matching tables to the
 * table of one marketplace.
 */
using System;
using static Dapper.SimpleCRUD;

namespace ShopwareConnector.SCTools
{
    public class SimpleCrudResolver : ITableNameResolver
    {
        readonly TableNameResolver tableNameResolver = new TableNameResolver();

        private long MarktplatzId { get; set; }

        public SimpleCrudResolver(long mpId)
        {
            MarktplatzId = mpId;
        }

        /// <summary>
        /// Resolves the type to a table name
        /// </summary>
        public string ResolveTableName(Type type)
        {
            var tableName = tableNameResolver.ResolveTableName(type);

            if (tableName.Contains("marktplaetze_matching"))
            {
                // The id is padded to five digits, so marketplace 7 turns "marktplaetze_matching"
                // into "marktplaetze_matching_00007"; an id over 99999 keeps all its digits.
                tableName = tableName.Replace("marktplaetze_matching", "marktplaetze_matching_" + MarktplatzId.ToString("00000"));
            }

            return tableName;
        }
    }
}

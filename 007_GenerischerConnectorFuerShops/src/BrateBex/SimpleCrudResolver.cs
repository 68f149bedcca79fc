/*
 * Wraps Dapper.SimpleCRUD's default table-name resolution so that each marketplace gets its own
 * matching table. The wrapped resolver's name is returned unchanged unless it contains
 * marktplaetze_matching, which then gets the marketplace id appended.
 */
using static Dapper.SimpleCRUD;
using System;
using System.Linq;

namespace GenerischerConnectorFuerShops.BrateBex
    {
        public class SimpleCrudResolver : ITableNameResolver
        {
            private long MarktplatzId { get; set; }
            private readonly TableNameResolver tableNameResolver = new TableNameResolver();
            public SimpleCrudResolver(long mpId)
            {
                MarktplatzId = mpId;
            }
            
            public string ResolveTableName(Type type)
            {
                string tableName = tableNameResolver.ResolveTableName(type);

                if (tableName.Contains("marktplaetze_matching"))
                {
                    // The id is zero-padded to five digits: 42 gives marktplaetze_matching_00042.
                    // Longer ids are written in full, so 123456 gives _123456. Replace changes
                    // every occurrence in the name.
                    tableName = tableName.Replace("marktplaetze_matching", "marktplaetze_matching_" + MarktplatzId.ToString("00000"));
                }

                return tableName;
            }
        }
    }

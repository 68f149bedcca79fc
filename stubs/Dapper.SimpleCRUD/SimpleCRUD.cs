// Stands in for the NuGet package Dapper.SimpleCRUD (not served here). Written from the suite's
// callers: the global dialect and table name resolver, and the Get/GetList/Insert/Update/Delete/
// DeleteList extension methods on IDbConnection. The attribute classes are in 003_brideTor/src/Dapper;
// the SQL runs through the Dapper package, values always as parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper
{
    /// <summary>
    /// CRUD statements built from the attributes of a model class ([Table], [Column], [Key], ...).
    /// </summary>
    public static partial class SimpleCRUD
    {
        public enum Dialect
        {
            SQLServer,
            PostgreSQL
        }

        /// <summary>
        /// Gives the quoted table name of a model class.
        /// </summary>
        public interface ITableNameResolver
        {
            string ResolveTableName(Type type);
        }

        /// <summary>
        /// "schema"."table" (SQL Server: [schema].[table]) from [Table], inherited [Table] included;
        /// without [Table] the class name.
        /// </summary>
        public class TableNameResolver : ITableNameResolver
        {
            public virtual string ResolveTableName(Type type)
            {
                var table = type.GetCustomAttribute<TableAttribute>(true);
                string name = Quote(table?.Name ?? type.Name);
                if (!string.IsNullOrEmpty(table?.Schema))
                {
                    name = Quote(table.Schema) + "." + name;
                }
                return name;
            }
        }

        // Global for the whole process; the suite works on PostgreSQL and only switches to SQL
        // Server for a while (010 ExportBestellungen).
        private static Dialect dialect = Dialect.PostgreSQL;
        private static ITableNameResolver tableNameResolver = new TableNameResolver();

        public static void SetDialect(Dialect neuerDialect)
        {
            dialect = neuerDialect;
        }

        public static void SetTableNameResolver(ITableNameResolver resolver)
        {
            tableNameResolver = resolver;
        }

        /// <summary>
        /// The row whose key equals id, or null.
        /// </summary>
        public static T Get<T>(this IDbConnection connection, object id)
        {
            var key = KeyOf(typeof(T));
            var param = new DynamicParameters();
            param.Add("id", id);
            return connection.Query<T>(Select(typeof(T)) + " WHERE " + Quote(ColumnOf(key)) + " = @id", param).FirstOrDefault();
        }

        /// <summary>
        /// Rows matching an object whose properties name entity properties (any case) or columns;
        /// a null value means IS NULL.
        /// </summary>
        public static IEnumerable<T> GetList<T>(this IDbConnection connection, object whereConditions)
        {
            var param = new DynamicParameters();
            return connection.Query<T>(Select(typeof(T)) + Where(typeof(T), whereConditions, param), param);
        }

        /// <summary>
        /// Rows for a SQL tail such as "where a = @a order by b" (empty: all rows).
        /// </summary>
        public static IEnumerable<T> GetList<T>(this IDbConnection connection, string conditions = "", object parameters = null)
        {
            return connection.Query<T>(Select(typeof(T)) + " " + conditions, parameters);
        }

        /// <summary>
        /// Inserts the entity; returns the new id for an int/long key made by the database, else null.
        /// </summary>
        public static int? Insert<TEntity>(this IDbConnection connection, TEntity entityToInsert, IDbTransaction transaction = null)
        {
            var key = KeyOf(typeof(TEntity), false);
            Type keyType = key == null ? null : Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType;
            bool identity = keyType == typeof(long) || keyType == typeof(int);
            var columns = Writable<IgnoreInsertAttribute>(typeof(TEntity), identity ? key : null);
            string sql = "INSERT INTO " + tableNameResolver.ResolveTableName(typeof(TEntity))
                + " (" + string.Join(", ", columns.Select(p => Quote(ColumnOf(p)))) + ")"
                + " VALUES (" + string.Join(", ", columns.Select(p => "@" + p.Name)) + ")";
            if (!identity)
            {
                connection.Execute(sql, entityToInsert, transaction);
                return null;
            }
            sql += dialect == Dialect.PostgreSQL ? " RETURNING " + Quote(ColumnOf(key)) : "; SELECT SCOPE_IDENTITY()";
            object id = connection.ExecuteScalar(sql, entityToInsert, transaction);
            return id == null || id is DBNull ? (int?)null : Convert.ToInt32(id);
        }

        /// <summary>
        /// Writes all writable columns of the row with the entity's key; returns the rows changed.
        /// </summary>
        public static int Update<TEntity>(this IDbConnection connection, TEntity entityToUpdate, IDbTransaction transaction = null)
        {
            var key = KeyOf(typeof(TEntity));
            var columns = Writable<IgnoreUpdateAttribute>(typeof(TEntity), key);
            return connection.Execute("UPDATE " + tableNameResolver.ResolveTableName(typeof(TEntity))
                + " SET " + string.Join(", ", columns.Select(p => Quote(ColumnOf(p)) + " = @" + p.Name))
                + " WHERE " + Quote(ColumnOf(key)) + " = @" + key.Name, entityToUpdate, transaction);
        }

        public static int Delete<T>(this IDbConnection connection, T entityToDelete)
        {
            var key = KeyOf(typeof(T));
            return connection.Execute("DELETE FROM " + tableNameResolver.ResolveTableName(typeof(T))
                + " WHERE " + Quote(ColumnOf(key)) + " = @" + key.Name, entityToDelete);
        }

        /// <summary>
        /// Deletes the rows matching the where object (as in GetList).
        /// </summary>
        public static int DeleteList<T>(this IDbConnection connection, object whereConditions, IDbTransaction transaction = null)
        {
            var param = new DynamicParameters();
            return connection.Execute("DELETE FROM " + tableNameResolver.ResolveTableName(typeof(T))
                + Where(typeof(T), whereConditions, param), param, transaction);
        }

        private static string Quote(string name)
        {
            return dialect == Dialect.SQLServer ? "[" + name + "]" : "\"" + name + "\"";
        }

        private static string ColumnOf(PropertyInfo p)
        {
            return p.GetCustomAttribute<ColumnAttribute>(true)?.Name ?? p.Name;
        }

        private static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);
        }

        /// <summary>
        /// Properties that stand for a column: simple types, not [NotMapped].
        /// </summary>
        private static List<PropertyInfo> Mapped(Type t)
        {
            return t.GetProperties().Where(p => IsSimple(p.PropertyType) && !p.IsDefined(typeof(NotMappedAttribute), true)).ToList();
        }

        /// <summary>
        /// The [Key] property, else the one named Id.
        /// </summary>
        private static PropertyInfo KeyOf(Type t, bool required = true)
        {
            var mapped = Mapped(t);
            var key = mapped.FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute), true))
                ?? mapped.FirstOrDefault(p => p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
            if (key == null && required)
            {
                throw new ArgumentException(t.Name + " has no [Key] or Id property");
            }
            return key;
        }

        /// <summary>
        /// Columns for insert/update: not the given key, not [ReadOnly(true)], not TIgnore;
        /// [IgnoreSelect] columns are written.
        /// </summary>
        private static List<PropertyInfo> Writable<TIgnore>(Type t, PropertyInfo key) where TIgnore : Attribute
        {
            return Mapped(t).Where(p => p.Name != key?.Name && p.CanRead && !p.IsDefined(typeof(TIgnore), true)
                && p.GetCustomAttribute<ReadOnlyAttribute>(true)?.IsReadOnly != true).ToList();
        }

        private static string Select(Type t)
        {
            var columns = Mapped(t).Where(p => !p.IsDefined(typeof(IgnoreSelectAttribute), true));
            return "SELECT " + string.Join(", ", columns.Select(p => Quote(ColumnOf(p)) + " AS " + Quote(p.Name)))
                + " FROM " + tableNameResolver.ResolveTableName(t);
        }

        /// <summary>
        /// " WHERE a = @w0 AND b IS NULL" from the where object; a name is matched to an entity
        /// property (any case), then to a column name, else taken as the column itself.
        /// </summary>
        private static string Where(Type t, object whereConditions, DynamicParameters param)
        {
            var mapped = Mapped(t);
            var parts = new List<string>();
            foreach (var w in whereConditions.GetType().GetProperties())
            {
                var p = mapped.FirstOrDefault(x => x.Name.Equals(w.Name, StringComparison.OrdinalIgnoreCase))
                    ?? mapped.FirstOrDefault(x => ColumnOf(x).Equals(w.Name, StringComparison.OrdinalIgnoreCase));
                string column = Quote(p == null ? w.Name : ColumnOf(p));
                object value = w.GetValue(whereConditions);
                if (value == null)
                {
                    parts.Add(column + " IS NULL");
                }
                else
                {
                    string name = "w" + parts.Count;
                    param.Add(name, value);
                    parts.Add(column + " = @" + name);
                }
            }
            return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts);
        }
    }
}

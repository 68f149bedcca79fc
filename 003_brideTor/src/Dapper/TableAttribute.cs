/*
 * Declares a class-only attribute that holds a table name set by its constructor and an optional
 * Schema that can be set afterwards.
 */
using System;


namespace Dapper
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : System.Attribute
    {
        public TableAttribute(String tableName)
        {
            Name = tableName;
        }
        
        public String Name { get; private set; }
        public String Schema { get; set; }
    }
}

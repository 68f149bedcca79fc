/*
 * Declares a property-only attribute that holds a column name string, set once through its
 * constructor.
 */
using System;

namespace Dapper
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : System.Attribute
    {
        public ColumnAttribute(String columnName)
        {
            Name = columnName;
        }

        public String Name { get; private set; }
    }
}

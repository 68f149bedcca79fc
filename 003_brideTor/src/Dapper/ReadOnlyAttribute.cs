/*
 * Declares a property-only attribute that holds one boolean, IsReadOnly, fixed by its constructor
 * argument.
 */
using System;


namespace Dapper
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyAttribute : System.Attribute
    {
        public ReadOnlyAttribute(bool isReadOnly)
        {
            IsReadOnly = isReadOnly;
        }
        public bool IsReadOnly { get; private set; }
    }
}

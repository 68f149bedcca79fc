/*
 * Declares a parameterless marker attribute that can be applied only to properties.
 */
using System;

namespace Dapper
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NotMappedAttribute : Attribute
    {
        public NotMappedAttribute()
        {
        }
    }
}

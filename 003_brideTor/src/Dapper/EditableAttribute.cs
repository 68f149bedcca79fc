/*
 * Declares a property-only attribute that holds one boolean, AllowEdit, fixed by its constructor
 * argument.
 */
using System;


namespace Dapper
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EditableAttribute : System.Attribute
    {
        public EditableAttribute(bool iseditable)
        {
            AllowEdit = iseditable;
        }
        public bool AllowEdit { get; private set; }
    }
}

/*
 * Attributes read by the serializer: a method to call after loading, a default value for a field
 * or property, and two marker attributes for types and properties.
 */
using System;
using System.Reflection.Emit;
using System.Windows;

namespace Dradetor
{
    /// <summary>
    /// The marked method is called with no arguments after all of the object's fields are set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class PostLoadAttribute : Attribute
    {
        public PostLoadAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AuDefaultAttribute : Attribute
    {
        public AuDefaultAttribute(object def) { Default = def; }
        public object Default { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class AuPrimitiveAttribute : Attribute
    {
        public AuPrimitiveAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AuIncludeAttribute : Attribute
    {
        public AuIncludeAttribute() { }
    }
}

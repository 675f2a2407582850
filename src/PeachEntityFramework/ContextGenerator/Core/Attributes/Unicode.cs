/*
 * Marks a single property with an attribute whose ToString yields "N".
 */
using System;

#nullable enable
namespace PeachEntityFramework.ContextGenerator.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class Unicode : Attribute
    {
        public override string ToString() => "N";
    }
}

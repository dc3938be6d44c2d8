// Stand-in for the Concept HMI framework (Concept.Model): the attributes that describe a component's
// properties.
using System;

namespace Concept.Model
{
    /// <summary>
    /// The property is saved by SaveToFile and read back by LoadFromFile. On a list, dynamic
    /// component or link property it also saves the items, the component or the link target.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ConceptSerializedAttribute : Attribute
    {
    }

    /// <summary>
    /// The property is given a new instance of its own type when its owner is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ConceptAutoCreateAttribute : Attribute
    {
    }

    /// <summary>
    /// The property is set to this value when its owner is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ConceptDefaultValueAttribute : Attribute
    {
        public ConceptDefaultValueAttribute(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}

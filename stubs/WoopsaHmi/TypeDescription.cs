// Stand-in for the WoopsaHmi library: the description of a remote object's type, taken from the .NET
// interface it is published as, and the cache of these descriptions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Woopsa;

namespace WoopsaHmi
{
    /// <summary>
    /// How a property of a remote object is published: a value, a child object, or a list of
    /// objects (items named 0, 1, ...).
    /// </summary>
    public enum WoopsaHmiMemberKind
    {
        Value,
        Object,
        List
    }

    /// <summary>
    /// The properties and methods of an interface and of the interfaces it inherits (the first of
    /// a name wins, the interface's own first), as the Woopsa server publishes them.
    /// </summary>
    public class TypeDescription
    {
        private readonly Dictionary<string, PropertyInfo> _properties = new Dictionary<string, PropertyInfo>();
        private readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();
        private readonly WoopsaConverters _converters;

        public TypeDescription(Type type, WoopsaConverters converters)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
            _converters = converters ?? WoopsaConverters.Default;
            var types = type.IsInterface ? new[] { type }.Concat(type.GetInterfaces()) : new[] { type };
            foreach (Type t in types)
            {
                foreach (PropertyInfo property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!_properties.ContainsKey(property.Name) && property.GetIndexParameters().Length == 0)
                    {
                        _properties[property.Name] = property;
                    }
                }

                foreach (MethodInfo method in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!method.IsSpecialName && !_methods.ContainsKey(method.Name))
                    {
                        _methods[method.Name] = method;
                    }
                }
            }
        }

        public Type Type { get; }

        /// <summary>The property of this name, or null.</summary>
        public PropertyInfo FindProperty(string name)
        {
            return _properties.TryGetValue(name, out PropertyInfo property) ? property : null;
        }

        /// <summary>The method of this name, or null.</summary>
        public MethodInfo FindMethod(string name)
        {
            return _methods.TryGetValue(name, out MethodInfo method) ? method : null;
        }

        public WoopsaHmiMemberKind KindOf(PropertyInfo property)
        {
            if (_converters.IsSimpleType(property.PropertyType))
            {
                return WoopsaHmiMemberKind.Value;
            }

            return WoopsaConverters.GetEnumerableItemType(property.PropertyType) != null ? WoopsaHmiMemberKind.List : WoopsaHmiMemberKind.Object;
        }
    }

    /// <summary>
    /// The type descriptions shared by a tree of adapters, and the resolution of the type an
    /// object is published as.
    /// </summary>
    public class TypeDescriptions
    {
        private readonly ConcurrentDictionary<Type, TypeDescription> _descriptions = new ConcurrentDictionary<Type, TypeDescription>();
        private readonly ConcurrentDictionary<string, Type> _types = new ConcurrentDictionary<string, Type>();

        public TypeDescriptions(WoopsaConverters converters)
        {
            Converters = converters ?? WoopsaConverters.Default;
        }

        public WoopsaConverters Converters { get; }

        public TypeDescription GetTypeDescription(Type type)
        {
            return _descriptions.GetOrAdd(type, t => new TypeDescription(t, Converters));
        }

        /// <summary>
        /// The description of the interface named by an object's TypeModelFullName when it is a
        /// loaded interface that the declared type accepts, else of the declared type.
        /// </summary>
        public TypeDescription Resolve(Type declaredType, string typeModelFullName)
        {
            Type named = string.IsNullOrEmpty(typeModelFullName) ? null : _types.GetOrAdd(typeModelFullName, name =>
                AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null));
            return GetTypeDescription(named != null && named.IsInterface && declaredType.IsAssignableFrom(named) ? named : declaredType);
        }
    }
}

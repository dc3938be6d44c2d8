// Stand-in for the Concept HMI framework: what the framework knows of an element class (its
// attributed properties), element creation (auto-create, default values) and element paths.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Concept.Model;
using Concept.Utils;

namespace Concept.Internal
{
    /// <summary>One property of an element class, with its Concept attributes.</summary>
    internal sealed class ConceptProperty
    {
        public ConceptProperty(PropertyInfo property, MethodInfo getter, MethodInfo setter)
        {
            Property = property;
            Getter = getter;
            Setter = setter;
            Serialized = Attribute.IsDefined(property, typeof(ConceptSerializedAttribute), true);
            AutoCreate = Attribute.IsDefined(property, typeof(ConceptAutoCreateAttribute), true);
            DefaultValue = (ConceptDefaultValueAttribute)Attribute.GetCustomAttribute(property, typeof(ConceptDefaultValueAttribute), true);
            IsScalar = ConceptValues.IsScalar(property.PropertyType);
            IsElement = typeof(ConceptElement).IsAssignableFrom(property.PropertyType);
        }

        public PropertyInfo Property { get; }
        public string Name => Property.Name;
        public Type Type => Property.PropertyType;
        public MethodInfo Getter { get; }
        public MethodInfo Setter { get; }
        public bool Serialized { get; }
        public bool AutoCreate { get; }
        public ConceptDefaultValueAttribute DefaultValue { get; }
        public bool IsScalar { get; }
        public bool IsElement { get; }

        /// <summary>A scalar saved and loaded by name.</summary>
        public bool IsSavedScalar => IsScalar && Serialized && Getter != null && Setter != null;

        /// <summary>An element child walked when saving and loading.</summary>
        public bool IsWalkedElement => IsElement && (Serialized || AutoCreate) && Getter != null && Setter != null;

        public object GetValue(object owner)
        {
            return Getter.Invoke(owner, null);
        }

        public void SetValue(object owner, object value)
        {
            Setter.Invoke(owner, new[] { value });
        }
    }

    internal static class ConceptTypeInfo
    {
        private static readonly ConcurrentDictionary<Type, ConceptProperty[]> Cache = new ConcurrentDictionary<Type, ConceptProperty[]>();

        /// <summary>The class name, without the generic arity suffix.</summary>
        public static string DefaultName(Type type)
        {
            string name = type.Name;
            int tick = name.IndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }

        /// <summary>
        /// The name saved files give a type: its full name, and for a constructed generic type the
        /// generic type's full name with the argument names in brackets (no assembly versions).
        /// </summary>
        public static string TypeName(Type type)
        {
            if (!type.IsGenericType || type.IsGenericTypeDefinition)
            {
                return type.FullName;
            }
            return $"{type.GetGenericTypeDefinition().FullName}[{string.Join(",", type.GetGenericArguments().Select(TypeName))}]";
        }

        /// <summary>
        /// The instance properties of a class, base class ones first; a property redeclared in a
        /// derived class appears once, as that class declares it.
        /// </summary>
        public static ConceptProperty[] GetProperties(Type type)
        {
            return Cache.GetOrAdd(type, BuildProperties);
        }

        public static ConceptProperty FindProperty(Type type, string name)
        {
            return GetProperties(type).FirstOrDefault(p => p.Name == name);
        }

        private static ConceptProperty[] BuildProperties(Type type)
        {
            var hierarchy = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                hierarchy.Insert(0, t);
            }

            var order = new List<string>();
            var byName = new Dictionary<string, PropertyInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type t in hierarchy)
            {
                foreach (PropertyInfo property in t.GetProperties(flags))
                {
                    if (property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }
                    // Explicit interface implementations are not properties of the element.
                    if (property.Name.IndexOf('.') >= 0)
                    {
                        continue;
                    }
                    if (!byName.ContainsKey(property.Name))
                    {
                        order.Add(property.Name);
                    }
                    byName[property.Name] = property;
                }
            }

            return order.Select(name => Describe(byName[name])).ToArray();
        }

        private static ConceptProperty Describe(PropertyInfo property)
        {
            MethodInfo getter = property.GetGetMethod(true);
            MethodInfo setter = property.GetSetMethod(true);
            // An override may redeclare only one accessor; the other one is the base class's.
            for (Type t = property.DeclaringType.BaseType; (getter == null || setter == null) && t != null; t = t.BaseType)
            {
                PropertyInfo baseProperty = t.GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (baseProperty == null || baseProperty.PropertyType != property.PropertyType)
                {
                    continue;
                }
                MethodInfo accessor = getter ?? setter;
                if (!accessor.IsVirtual)
                {
                    break;
                }
                getter = getter ?? baseProperty.GetGetMethod(true);
                setter = setter ?? baseProperty.GetSetMethod(true);
            }
            return new ConceptProperty(property, getter, setter);
        }

        /// <summary>
        /// Creates the [ConceptAutoCreate] properties and applies the [ConceptDefaultValue]s of a
        /// new element.
        /// </summary>
        public static void InitializeElement(ConceptElement element)
        {
            foreach (ConceptProperty property in GetProperties(element.GetType()))
            {
                if (property.AutoCreate)
                {
                    AutoCreate(element, property);
                }
                if (property.DefaultValue != null)
                {
                    ApplyDefaultValue(element, property);
                }
            }
        }

        private static void AutoCreate(ConceptElement element, ConceptProperty property)
        {
            try
            {
                object value = property.Getter?.Invoke(element, null);
                if (value == null)
                {
                    if (property.Setter == null || property.Type.IsAbstract || property.Type.IsInterface || property.Type.ContainsGenericParameters)
                    {
                        ConceptUtilsUtils.RaiseDiagnosticMessage($"{DefaultName(element.GetType())}.{property.Name}: a '{property.Type.FullName}' cannot be auto-created");
                        return;
                    }
                    value = Activator.CreateInstance(property.Type, true);
                    property.SetValue(element, value);
                }
                if (value is ConceptElement child && child.Container == null)
                {
                    child.Container = element;
                }
            }
            catch (Exception e)
            {
                ConceptUtilsUtils.RaiseDiagnosticMessage($"{DefaultName(element.GetType())}.{property.Name}: auto-creation failed: {Unwrap(e).Message}");
            }
        }

        private static void ApplyDefaultValue(ConceptElement element, ConceptProperty property)
        {
            try
            {
                if (property.Setter == null)
                {
                    throw new InvalidOperationException("the property cannot be set");
                }
                property.SetValue(element, ConceptValues.Convert(property.DefaultValue.Value, property.Type));
            }
            catch (Exception e)
            {
                ConceptUtilsUtils.RaiseDiagnosticMessage($"{DefaultName(element.GetType())}.{property.Name}: default value not applied: {Unwrap(e).Message}");
            }
        }

        /// <summary>The elements held by an element: those whose Container it is.</summary>
        public static List<ConceptElement> GetOwnedChildren(ConceptElement element)
        {
            var children = new List<ConceptElement>();
            switch (element)
            {
                case ConceptList list:
                    children.AddRange(list.Cast<ConceptElement>());
                    break;
                case ConceptDynamicComponent slot:
                    if (slot.ComponentElement != null)
                    {
                        children.Add(slot.ComponentElement);
                    }
                    break;
                case ConceptSingleLink _:
                    return children;
            }
            foreach (ConceptProperty property in GetProperties(element.GetType()))
            {
                if (property.IsElement && property.AutoCreate && property.Getter != null)
                {
                    try
                    {
                        if (property.GetValue(element) is ConceptElement child)
                        {
                            children.Add(child);
                        }
                    }
                    catch
                    {
                        // A property that cannot be read holds nothing to dispose.
                    }
                }
            }
            return children.Where(child => ReferenceEquals(child.Container, element)).Distinct().ToList();
        }

        /// <summary>The names from the top of the tree down to the element, for messages.</summary>
        public static string PathOf(ConceptElement element)
        {
            var names = new List<string>();
            for (ConceptElement e = element; e != null && names.Count < 100; e = e.Container)
            {
                names.Insert(0, e.Name);
            }
            return string.Join("/", names);
        }

        public static Exception Unwrap(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }
    }
}

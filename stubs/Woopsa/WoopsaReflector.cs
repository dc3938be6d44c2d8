// Stand-in for the Woopsa library: the reflector that publishes a .NET object model as Woopsa
// objects (properties, methods, child objects and list items) through declared types.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Woopsa
{
    /// <summary>
    /// How a published member appears in Woopsa.
    /// </summary>
    internal enum WoopsaMemberKind
    {
        /// <summary>A Woopsa property (simple value).</summary>
        Value,

        /// <summary>A child object.</summary>
        Object,

        /// <summary>A child object whose items are the elements of an enumerable, named 0, 1, ...</summary>
        List
    }

    internal class WoopsaPublishedProperty
    {
        public string Name;
        public PropertyInfo Property;
        public WoopsaMemberKind Kind;
        public WoopsaValueType ValueType;

        /// <summary>For a list: the declared type of its items.</summary>
        public Type ItemType;

        public bool ReadOnly => Property.GetSetMethod() == null;
    }

    internal class WoopsaPublishedMethod
    {
        public string Name;
        public MethodInfo Method;
        public ParameterInfo[] Parameters;
        public WoopsaValueType[] ParameterTypes;

        /// <summary>Null for void methods and methods returning an object (their result is dropped).</summary>
        public WoopsaValueType ReturnType;

        /// <summary>The type of the published result: the return type, or T of a Task&lt;T&gt;.</summary>
        public Type ResultType;
    }

    internal class WoopsaPublishedType
    {
        public readonly List<WoopsaPublishedProperty> Properties = new List<WoopsaPublishedProperty>();
        public readonly List<WoopsaPublishedMethod> Methods = new List<WoopsaPublishedMethod>();

        public WoopsaPublishedProperty FindProperty(string name) => Properties.FirstOrDefault(p => p.Name == name);

        public WoopsaPublishedMethod FindMethod(string name) => Methods.FirstOrDefault(m => m.Name == name);
    }

    /// <summary>
    /// A Woopsa object found at a path: an instance published as a type, or a list.
    /// </summary>
    internal class WoopsaNode
    {
        public string Name;
        public object Instance;

        /// <summary>The published type (for an object) or the declared item type (for a list).</summary>
        public Type Type;
        public bool IsList;
    }

    internal class WoopsaReflector
    {
        private const string TypeModelFullNameProperty = "TypeModelFullName";
        private static readonly string[] NotMethodPrefixes = { "get_", "set_", "add_", "remove_" };

        private readonly ConcurrentDictionary<Type, WoopsaPublishedType> _publishedTypes = new ConcurrentDictionary<Type, WoopsaPublishedType>();
        private readonly ConcurrentDictionary<string, Type> _typesByName = new ConcurrentDictionary<string, Type>();

        public WoopsaReflector(WoopsaConverters converters)
        {
            Converters = converters;
        }

        public WoopsaConverters Converters { get; }

        /// <summary>
        /// Walks the path from the root. List items are named by their index in enumeration order.
        /// </summary>
        public WoopsaNode Resolve(object root, Type rootType, IList<string> segments)
        {
            var node = new WoopsaNode { Name = rootType.Name, Instance = root, Type = rootType };
            string path = "";
            foreach (string segment in segments)
            {
                path += "/" + segment;
                node = Child(node, segment) ?? throw new WoopsaNotFoundException($"Woopsa object {path} not found");
            }

            return node;
        }

        /// <summary>
        /// The names of the children of a node: the non-null child objects of an object, or the
        /// indices of the non-null items of a list.
        /// </summary>
        public List<string> ChildNames(WoopsaNode node)
        {
            if (node.IsList)
            {
                return Items(node.Instance)
                    .Select((item, index) => new { item, index })
                    .Where(x => x.item != null)
                    .Select(x => x.index.ToString())
                    .ToList();
            }

            return GetPublishedType(node.Type).Properties
                .Where(p => p.Kind != WoopsaMemberKind.Value && HasValue(p, node.Instance))
                .Select(p => p.Name)
                .ToList();
        }

        /// <summary>
        /// Whether a child object is present; one whose getter fails counts as absent, so that
        /// one faulty child does not hide the whole object.
        /// </summary>
        private static bool HasValue(WoopsaPublishedProperty property, object instance)
        {
            try
            {
                return property.Property.GetValue(instance) != null;
            }
            catch (TargetInvocationException)
            {
                return false;
            }
        }

        private WoopsaNode Child(WoopsaNode node, string name)
        {
            if (node.IsList)
            {
                if (!int.TryParse(name, out int index) || index < 0)
                {
                    return null;
                }

                object item = Items(node.Instance).ElementAtOrDefault(index);
                return item == null ? null : new WoopsaNode { Name = name, Instance = item, Type = PublishedTypeOf(item, node.Type) };
            }

            var property = GetPublishedType(node.Type).FindProperty(name);
            if (property == null || property.Kind == WoopsaMemberKind.Value)
            {
                return null;
            }

            object value = property.Property.GetValue(node.Instance);
            if (value == null)
            {
                return null;
            }

            if (property.Kind == WoopsaMemberKind.List)
            {
                return new WoopsaNode { Name = name, Instance = value, Type = property.ItemType, IsList = true };
            }

            return new WoopsaNode { Name = name, Instance = value, Type = PublishedTypeOf(value, property.Property.PropertyType) };
        }

        /// <summary>
        /// A snapshot of the items of an enumerable. The model may change while it is enumerated,
        /// so a "collection was modified" failure is retried a few times.
        /// </summary>
        private static List<object> Items(object enumerable)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return ((IEnumerable)enumerable).Cast<object>().ToList();
                }
                catch (InvalidOperationException) when (attempt < 5)
                {
                }
            }
        }

        /// <summary>
        /// The type an object is published as: the interface named by its TypeModelFullName
        /// property when it implements it, else the declared type.
        /// </summary>
        public Type PublishedTypeOf(object instance, Type declaredType)
        {
            PropertyInfo nameProperty;
            try
            {
                nameProperty = instance.GetType().GetProperty(TypeModelFullNameProperty, BindingFlags.Public | BindingFlags.Instance);
            }
            catch (AmbiguousMatchException)
            {
                nameProperty = instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .First(p => p.Name == TypeModelFullNameProperty);
            }

            if (nameProperty == null || nameProperty.PropertyType != typeof(string) || nameProperty.GetIndexParameters().Length > 0)
            {
                return declaredType;
            }

            string fullName = nameProperty.GetValue(instance) as string;
            Type named = string.IsNullOrEmpty(fullName) ? null : FindType(fullName);
            return named != null && named.IsInterface && named.IsInstanceOfType(instance) ? named : declaredType;
        }

        private Type FindType(string fullName)
        {
            if (_typesByName.TryGetValue(fullName, out Type found))
            {
                return found;
            }

            found = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(fullName, false))
                .FirstOrDefault(t => t != null);
            if (found != null)
            {
                _typesByName[fullName] = found;
            }

            return found;
        }

        public WoopsaPublishedType GetPublishedType(Type type) => _publishedTypes.GetOrAdd(type, Reflect);

        /// <summary>
        /// The members of a type: for an interface, its own and those of the interfaces it inherits
        /// (the first of a name wins, the type's own first); for a class, its public instance
        /// members except those of System.Object.
        /// </summary>
        private WoopsaPublishedType Reflect(Type type)
        {
            var published = new WoopsaPublishedType();
            var types = type.IsInterface ? new[] { type }.Concat(type.GetInterfaces()) : new[] { type };
            const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance;
            foreach (Type t in types)
            {
                foreach (PropertyInfo property in t.GetProperties(Flags))
                {
                    if (published.FindProperty(property.Name) != null || property.GetIndexParameters().Length > 0
                        || property.GetGetMethod() == null)
                    {
                        continue;
                    }

                    var item = ReflectProperty(property);
                    if (item != null)
                    {
                        published.Properties.Add(item);
                    }
                }

                foreach (MethodInfo method in t.GetMethods(Flags))
                {
                    if (method.IsSpecialName || NotMethodPrefixes.Any(p => method.Name.StartsWith(p, StringComparison.Ordinal))
                        || method.DeclaringType == typeof(object) || method.IsGenericMethodDefinition
                        || published.FindMethod(method.Name) != null)
                    {
                        continue;
                    }

                    var item = ReflectMethod(method);
                    if (item != null)
                    {
                        published.Methods.Add(item);
                    }
                }
            }

            return published;
        }

        private WoopsaPublishedProperty ReflectProperty(PropertyInfo property)
        {
            Type type = property.PropertyType;
            if (Converters.TryGetValueType(type, out WoopsaValueType valueType) && type != typeof(void))
            {
                return new WoopsaPublishedProperty { Name = property.Name, Property = property, Kind = WoopsaMemberKind.Value, ValueType = valueType };
            }

            if (!(type.IsClass || type.IsInterface) || typeof(Delegate).IsAssignableFrom(type) || typeof(Type).IsAssignableFrom(type))
            {
                return null;
            }

            Type itemType = WoopsaConverters.GetEnumerableItemType(type);
            if (itemType != null)
            {
                if (!(itemType.IsClass || itemType.IsInterface))
                {
                    return null;
                }

                return new WoopsaPublishedProperty { Name = property.Name, Property = property, Kind = WoopsaMemberKind.List, ItemType = itemType };
            }

            return new WoopsaPublishedProperty { Name = property.Name, Property = property, Kind = WoopsaMemberKind.Object };
        }

        private WoopsaPublishedMethod ReflectMethod(MethodInfo method)
        {
            var parameters = method.GetParameters();
            var parameterTypes = new WoopsaValueType[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                if (parameterType.IsByRef || !Converters.IsSimpleType(parameterType))
                {
                    return null;
                }

                Converters.TryGetValueType(parameterType, out parameterTypes[i]);
            }

            Type resultType = method.ReturnType;
            if (typeof(Task).IsAssignableFrom(resultType))
            {
                resultType = resultType.IsGenericType ? resultType.GetGenericArguments()[0] : typeof(void);
            }

            if (!Converters.TryGetValueType(resultType, out WoopsaValueType returnType))
            {
                // An object result is not published: the method returns nothing.
                returnType = WoopsaValueType.Null;
                resultType = typeof(void);
            }

            return new WoopsaPublishedMethod
            {
                Name = method.Name,
                Method = method,
                Parameters = parameters,
                ParameterTypes = parameterTypes,
                ReturnType = returnType,
                ResultType = resultType
            };
        }

        /// <summary>
        /// Calls a method and returns its result (null for void or object results); a Task is
        /// awaited, so its failure is the call's failure.
        /// </summary>
        public object Invoke(WoopsaPublishedMethod method, object instance, object[] arguments)
        {
            object result = method.Method.Invoke(instance, arguments);
            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
                result = method.ResultType != typeof(void) ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }

            return method.ResultType == typeof(void) ? null : result;
        }
    }
}

// Stand-in for the WoopsaHmi library: WoopsaHmiClientWpfAdapter, a dynamic object that shows a remote
// Woopsa object to WPF bindings and to code, through WoopsaClient.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Concept.Utils.Wpf;
using Woopsa;
using WoopsaHmiWpf;

namespace WoopsaHmi
{
    /// <summary>
    /// The remote object at a Woopsa path, described by the .NET interface it is published as.
    /// Getting a member reads the remote property, converted to the interface's .NET type, or
    /// gives the child object (null when the server has none) or the list of objects as adapters
    /// made by CreateAdapter; a child published as a derived interface, named by its
    /// TypeModelFullName, is described by that interface. Setting a member writes the property;
    /// calling a method invokes it; calling a property returns its value. "Command" + a method's
    /// name gives a WpfCommand that invokes it (the command parameter is its first argument).
    /// An unknown member is refused (the binder throws); a failed request throws.
    /// With IsSubscribed, every half second the values read so far, the children and the lists
    /// are read again and changes are told by PropertyChanged (and by the lists'
    /// CollectionChanged) on the thread that made the first adapter of the tree.
    /// </summary>
    public class WoopsaHmiClientWpfAdapter : DynamicObject, INotifyPropertyChanged
    {
        private const string CommandPrefix = "Command";
        private const string TypeModelFullNameProperty = "TypeModelFullName";
        private const int PollPeriodMs = 500;

        private readonly WoopsaClient _client;
        private readonly string _basePath;
        private readonly TypeDescriptions _typeDescriptions;
        private readonly TypeDescription _description;
        private readonly SynchronizationContext _context;
        private readonly object _sync = new object();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly Dictionary<string, WoopsaHmiClientWpfAdapter> _children = new Dictionary<string, WoopsaHmiClientWpfAdapter>();
        private readonly Dictionary<string, WoopsaHmiList> _lists = new Dictionary<string, WoopsaHmiList>();
        private readonly Dictionary<string, WpfCommand> _commands = new Dictionary<string, WpfCommand>();
        private readonly HashSet<string> _missed = new HashSet<string>();
        private volatile bool _isSubscribed;
        private bool _polledByParent;
        private Timer _timer;

        /// <summary>
        /// An adapter for the object at basePath, published as remoteModelType. initialValues is
        /// not used: this stand-in reads every value from the server.
        /// </summary>
        public WoopsaHmiClientWpfAdapter(WoopsaHmiClientWpfAdapter parent, Type remoteModelType, WoopsaConverters converters,
            WoopsaClient client, string basePath, WoopsaJsonData initialValues)
            : this(parent, remoteModelType, null, false, parent?._typeDescriptions ?? new TypeDescriptions(converters), client, basePath, initialValues)
        {
        }

        /// <summary>
        /// An adapter for the object at basePath, described by resolvedCurrentTypeDescription (or,
        /// when null, by remoteModelType); isListItem tells it is an item of a remote list.
        /// </summary>
        public WoopsaHmiClientWpfAdapter(WoopsaHmiClientWpfAdapter parent, Type remoteModelType, TypeDescription resolvedCurrentTypeDescription,
            bool isListItem, TypeDescriptions typeDescriptions, WoopsaClient client, string basePath, WoopsaJsonData initialValues)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _typeDescriptions = typeDescriptions ?? parent?._typeDescriptions ?? new TypeDescriptions(client.Converters);
            _description = resolvedCurrentTypeDescription ?? _typeDescriptions.GetTypeDescription(remoteModelType);
            _basePath = "/" + (basePath ?? "").Trim('/');
            _context = parent?._context ?? SynchronizationContext.Current;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Follows the remote object (see the class summary). The adapters this one makes are
        /// followed with it.
        /// </summary>
        public bool IsSubscribed
        {
            get { return _isSubscribed; }
            set
            {
                _isSubscribed = value;
                if (value && !_polledByParent && _timer == null)
                {
                    // The timer only holds a weak reference, so a forgotten adapter stops polling.
                    var reference = new WeakReference<WoopsaHmiClientWpfAdapter>(this);
                    _timer = new Timer(_ => Tick(reference), null, PollPeriodMs, Timeout.Infinite);
                }
            }
        }

        private WoopsaConverters Converters => _typeDescriptions.Converters;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            if (TryGetWpfCommand(binder, out result))
            {
                return true;
            }

            PropertyInfo property = _description.FindProperty(binder.Name);
            if (property == null)
            {
                return false;
            }

            try
            {
                result = Get(property);
            }
            catch (Exception)
            {
                lock (_sync)
                {
                    _missed.Add(property.Name);
                }

                throw;
            }

            return true;
        }

        /// <summary>
        /// The value, child adapter or list of a member, which is followed from then on.
        /// </summary>
        private object Get(PropertyInfo property)
        {
            switch (_description.KindOf(property))
            {
                case WoopsaHmiMemberKind.Value:
                    return Read(property, true);
                case WoopsaHmiMemberKind.Object:
                    return GetChild(property, null);
                default:
                    return GetList(property);
            }
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            PropertyInfo property = _description.FindProperty(binder.Name);
            if (property == null || !property.CanWrite || _description.KindOf(property) != WoopsaHmiMemberKind.Value)
            {
                return false;
            }

            _client.Write(PathOf(property.Name), Converters.ConvertTo(value, property.PropertyType));
            Notify(property.Name);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            MethodInfo method = _description.FindMethod(binder.Name);
            if (method != null)
            {
                ParameterInfo[] parameters = method.GetParameters();
                var arguments = new NameValueCollection();
                for (int i = 0; i < parameters.Length && i < args.Length; i++)
                {
                    arguments[parameters[i].Name] = Converters.ToText(Converters.ConvertTo(args[i], parameters[i].ParameterType));
                }

                object value = _client.Invoke(PathOf(method.Name), arguments);
                result = method.ReturnType == typeof(void) ? null : Converters.ConvertTo(value, method.ReturnType);
                return true;
            }

            PropertyInfo property = _description.FindProperty(binder.Name);
            if (property != null && args.Length == 0 && _description.KindOf(property) == WoopsaHmiMemberKind.Value)
            {
                result = Read(property, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// For "Command" + the name of a method of the remote object (and no property of that
        /// name): the WpfCommand that invokes it through InvokeWpfCommand.
        /// </summary>
        protected virtual bool TryGetWpfCommand(GetMemberBinder binder, out object result)
        {
            result = null;
            string name = binder.Name;
            MethodInfo method = name.StartsWith(CommandPrefix, StringComparison.Ordinal) && _description.FindProperty(name) == null
                ? _description.FindMethod(name.Substring(CommandPrefix.Length))
                : null;
            if (method == null)
            {
                return false;
            }

            lock (_sync)
            {
                if (!_commands.TryGetValue(name, out WpfCommand command))
                {
                    command = new WpfCommand();
                    command.Executed += (sender, e) =>
                    {
                        var arguments = new NameValueCollection();
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length > 0 && e.Value != null)
                        {
                            arguments[parameters[0].Name] = Converters.ToText(Converters.ConvertTo(e.Value, parameters[0].ParameterType));
                        }

                        InvokeWpfCommand(_client, PathOf(method.Name), arguments);
                    };
                    _commands[name] = command;
                }

                result = command;
            }

            return true;
        }

        protected virtual void InvokeWpfCommand(WoopsaClient client, string path, NameValueCollection parameters)
        {
            client.Invoke(path, parameters);
        }

        /// <summary>
        /// Makes the adapter of a child object or list item; a derived adapter overrides it so that
        /// the whole tree is of its type.
        /// </summary>
        protected virtual WoopsaHmiClientWpfAdapter CreateAdapter(WoopsaHmiClientWpfAdapter parent, Type remoteModelType,
            TypeDescription resolvedCurrentTypeDescription, bool isListItem, TypeDescriptions typeDescriptions, WoopsaClient client,
            string basePath, WoopsaJsonData initialValues)
        {
            return new WoopsaHmiClientWpfAdapter(parent, remoteModelType, resolvedCurrentTypeDescription, isListItem, typeDescriptions, client, basePath, initialValues);
        }

        private string PathOf(string name) => _basePath.TrimEnd('/') + "/" + name;

        /// <summary>
        /// Reads a property; when followed, a value that differs from the one known before is told
        /// by PropertyChanged.
        /// </summary>
        private object Read(PropertyInfo property, bool follow)
        {
            object value = Converters.ConvertTo(_client.Read(PathOf(property.Name)), property.PropertyType);
            if (follow)
            {
                bool changed;
                lock (_sync)
                {
                    changed = _values.TryGetValue(property.Name, out object known) && !StructuralComparisons.StructuralEqualityComparer.Equals(known, value);
                    _values[property.Name] = value;
                }

                if (changed)
                {
                    Notify(property.Name);
                }
            }

            return value;
        }

        /// <summary>
        /// The description of the object at a path: the interface its TypeModelFullName names, when
        /// the declared type has that property.
        /// </summary>
        private TypeDescription Describe(Type declaredType, string path)
        {
            TypeDescription declared = _typeDescriptions.GetTypeDescription(declaredType);
            if (declared.FindProperty(TypeModelFullNameProperty)?.PropertyType != typeof(string))
            {
                return declared;
            }

            return _typeDescriptions.Resolve(declaredType, _client.Read(path + "/" + TypeModelFullNameProperty) as string);
        }

        /// <summary>
        /// The adapter of a child object, kept while the server has a child of the same type there;
        /// null when it has none. A change from the adapter known before is told by
        /// PropertyChanged. items: the child names of this object, when already read.
        /// </summary>
        private WoopsaHmiClientWpfAdapter GetChild(PropertyInfo property, ICollection<string> items)
        {
            string path = PathOf(property.Name);
            items = items ?? _client.Meta(_basePath).Items;
            TypeDescription description = items.Contains(property.Name) ? Describe(property.PropertyType, path) : null;
            WoopsaHmiClientWpfAdapter child;
            bool changed;
            lock (_sync)
            {
                changed = _children.TryGetValue(property.Name, out WoopsaHmiClientWpfAdapter known);
                child = known;
                if (description == null)
                {
                    child = null;
                }
                else if (child == null || child._description != description)
                {
                    child = MakeChild(property.PropertyType, description, false, path);
                }

                changed &= child != known;
                _children[property.Name] = child;
            }

            if (changed)
            {
                Notify(property.Name);
            }

            return child;
        }

        private WoopsaHmiList GetList(PropertyInfo property)
        {
            WoopsaHmiList list;
            lock (_sync)
            {
                _lists.TryGetValue(property.Name, out list);
            }

            if (list == null)
            {
                var fresh = new WoopsaHmiList(_context, ReadItems(property, null));
                lock (_sync)
                {
                    if (!_lists.TryGetValue(property.Name, out list))
                    {
                        list = fresh;
                        _lists[property.Name] = list;
                    }
                }
            }
            else if (!_isSubscribed)
            {
                list.Update(ReadItems(property, list));
            }

            return list;
        }

        /// <summary>
        /// The adapters of a remote list's items; those of the known list are kept where the item
        /// at their path has the same type.
        /// </summary>
        private List<object> ReadItems(PropertyInfo property, WoopsaHmiList known)
        {
            string path = PathOf(property.Name);
            Type itemType = WoopsaConverters.GetEnumerableItemType(property.PropertyType);
            var items = new List<object>();
            foreach (string name in _client.Meta(path).Items)
            {
                string itemPath = path + "/" + name;
                TypeDescription description = Describe(itemType, itemPath);
                var existing = known?.Snapshot.Cast<WoopsaHmiClientWpfAdapter>().FirstOrDefault(a => a._basePath == itemPath && a._description == description);
                items.Add(existing ?? MakeChild(itemType, description, true, itemPath));
            }

            return items;
        }

        private WoopsaHmiClientWpfAdapter MakeChild(Type declaredType, TypeDescription description, bool isListItem, string path)
        {
            WoopsaHmiClientWpfAdapter child = CreateAdapter(this, declaredType, description, isListItem, _typeDescriptions, _client, path, null);
            child._polledByParent = true;
            child.IsSubscribed = _isSubscribed;
            return child;
        }

        private static void Tick(WeakReference<WoopsaHmiClientWpfAdapter> reference)
        {
            if (reference.TryGetTarget(out WoopsaHmiClientWpfAdapter adapter))
            {
                adapter.Poll();
                adapter._timer.Change(PollPeriodMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Reads again what this adapter follows and tells the changes; then its children and list
        /// items do the same. A member that cannot be read now is left as it was; one that could
        /// not be read when asked for is tried again, and told by PropertyChanged once it answers.
        /// </summary>
        private void Poll()
        {
            if (!_isSubscribed)
            {
                return;
            }

            string[] missed;
            string[] values;
            string[] children;
            string[] lists;
            lock (_sync)
            {
                missed = _missed.ToArray();
                values = _values.Keys.ToArray();
                children = _children.Keys.ToArray();
                lists = _lists.Keys.ToArray();
            }

            foreach (string name in values)
            {
                Try(() => Read(_description.FindProperty(name), true));
            }

            if (children.Length > 0)
            {
                Try(() =>
                {
                    List<string> items = _client.Meta(_basePath).Items;
                    foreach (string name in children)
                    {
                        Try(() => GetChild(_description.FindProperty(name), items)?.Poll());
                    }
                });
            }

            foreach (string name in lists)
            {
                WoopsaHmiList list;
                lock (_sync)
                {
                    list = _lists[name];
                }

                Try(() => list.Update(ReadItems(_description.FindProperty(name), list)));
                foreach (WoopsaHmiClientWpfAdapter item in list.Snapshot)
                {
                    item.Poll();
                }
            }

            foreach (string name in missed)
            {
                Try(() =>
                {
                    Get(_description.FindProperty(name));
                    lock (_sync)
                    {
                        _missed.Remove(name);
                    }

                    Notify(name);
                });
            }
        }

        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                // The service is away or the member failed: the next poll tries again.
            }
        }

        private void Notify(string name)
        {
            if (_context == null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
            else
            {
                _context.Post(_ => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)), null);
            }
        }
    }
}

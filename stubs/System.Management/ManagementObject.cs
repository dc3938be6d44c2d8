// Stand-in for Windows WMI (System.Management): WMI objects and their properties, built from the
// rows of the stand-in machine folder (see StandInWmi.cs). Every property value is a string.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace System.Management
{
    /// <summary>A WMI object: its class name and property values.</summary>
    public class ManagementBaseObject : Component
    {
        internal ManagementBaseObject(string className, IDictionary<string, string> values, IEnumerable<string> schema)
        {
            ClassName = className;
            Properties = new PropertyDataCollection(values, schema);
        }

        /// <summary>WMI class of the object, e.g. Win32_PnPEntity.</summary>
        public string ClassName { get; }

        public PropertyDataCollection Properties { get; }

        /// <summary>Value of a property (null when this object has none); ManagementException "Not found" for a property the class lacks.</summary>
        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    /// <summary>A WMI class instance.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, IDictionary<string, string> values, IEnumerable<string> schema)
            : base(className, values, schema)
        {
        }
    }

    /// <summary>One property of a WMI object.</summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>The properties of a WMI object, by name (without case, as in WMI).</summary>
    public class PropertyDataCollection : ICollection, IEnumerable
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(IDictionary<string, string> values, IEnumerable<string> schema)
        {
            _properties = schema
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => new PropertyData(name, values.TryGetValue(name, out string value) ? value : null))
                .ToList();
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property = _properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new ManagementException("Not found");
                }
                return property;
            }
        }

        public int Count => _properties.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        public void CopyTo(Array array, int index)
        {
            ((ICollection)_properties).CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return _properties.GetEnumerator();
        }
    }

    /// <summary>The result of a query; enumerates ManagementBaseObject items (ManagementObject instances).</summary>
    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        public void CopyTo(Array array, int index)
        {
            ((ICollection)_objects).CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
            foreach (ManagementBaseObject managementObject in _objects)
            {
                managementObject.Dispose();
            }
        }
    }

    /// <summary>Raised for a failed WMI operation (invalid query, unknown property, unreachable machine).</summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}

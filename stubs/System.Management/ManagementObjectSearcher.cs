// Stand-in for Windows WMI (System.Management): data queries over the rows of the stand-in
// machine folder (see StandInWmi.cs), WQL "SELECT * FROM Class [WHERE Property = value]".
using System;
using System.ComponentModel;

namespace System.Management
{
    /// <summary>A WQL query text.</summary>
    public abstract class ManagementQuery
    {
        protected ManagementQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }

        public string QueryLanguage => "WQL";

        public override string ToString()
        {
            return QueryString;
        }
    }

    /// <summary>A data query: "SELECT * FROM Class [WHERE Property = value]".</summary>
    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery()
            : base(null)
        {
        }

        public ObjectQuery(string query)
            : base(query)
        {
        }
    }

    /// <summary>Runs a data query and returns the matching objects.</summary>
    public class ManagementObjectSearcher : Component
    {
        public ManagementObjectSearcher()
            : this(new ManagementScope(), new ObjectQuery())
        {
        }

        public ManagementObjectSearcher(string queryString)
            : this(new ManagementScope(), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
            : this(new ManagementScope(), query)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
            : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope ?? new ManagementScope();
            Query = query ?? new ObjectQuery();
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        /// <summary>Reads the rows now; ManagementException for a query outside the supported subset.</summary>
        public ManagementObjectCollection Get()
        {
            if (!Scope.IsConnected)
            {
                Scope.Connect();
            }
            return new ManagementObjectCollection(StandInWmi.Select(Query.QueryString));
        }
    }
}

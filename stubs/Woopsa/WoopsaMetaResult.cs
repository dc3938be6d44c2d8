// Stand-in for the Woopsa library: the description of a Woopsa object returned by the meta verb.
using System.Collections.Generic;

namespace Woopsa
{
    /// <summary>
    /// A Woopsa object: its name, the names of its child objects (Items; list items are named
    /// 0, 1, ...), its properties and its methods.
    /// </summary>
    public class WoopsaMetaResult
    {
        public string Name { get; set; }

        public List<string> Items { get; } = new List<string>();

        public List<WoopsaPropertyMeta> Properties { get; } = new List<WoopsaPropertyMeta>();

        public List<WoopsaMethodMeta> Methods { get; } = new List<WoopsaMethodMeta>();
    }

    public class WoopsaPropertyMeta
    {
        public string Name { get; set; }

        public WoopsaValueType Type { get; set; }

        public bool ReadOnly { get; set; }
    }

    public class WoopsaMethodMeta
    {
        public string Name { get; set; }

        /// <summary>
        /// Null for methods that return nothing.
        /// </summary>
        public WoopsaValueType ReturnType { get; set; }

        public List<WoopsaMethodArgumentInfoMeta> ArgumentInfos { get; } = new List<WoopsaMethodArgumentInfoMeta>();
    }

    public class WoopsaMethodArgumentInfoMeta
    {
        public string Name { get; set; }

        public WoopsaValueType Type { get; set; }
    }
}

// Stand-in for the Concept HMI framework: namespaces of its WPF assembly that the Data Viewer imports
// but whose types it does not use; each needs a type to exist.
namespace Concept.Model.Wpf
{
    internal static class NamespaceDoc
    {
    }
}

namespace Concept.Model.Paging
{
    internal static class NamespaceDoc
    {
    }
}

namespace Concept.Utils.Wpf.XmlSerialization
{
    internal static class NamespaceDoc
    {
    }
}

// Stand-in for the Concept HMI framework (Concept.Model): marker of an object published under the
// name of a model type rather than its own class.
namespace Concept.Model
{
    public interface IPolymorphObject
    {
        /// <summary>Full name of the model type (usually an interface) the object is shown as.</summary>
        string TypeModelFullName { get; }
    }
}

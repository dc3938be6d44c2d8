// Stand-in for the Concept HMI framework (Concept.Utils): the runtime licence check. The stand-in
// holds no licence key, so the check always refuses.
using System.IO;

namespace Concept.Utils
{
    public static class ConceptLicenseUtils
    {
        /// <summary>The runtime licence file to check; may be null.</summary>
        public static Stream RuntimeLicenseFileStream { get; set; }

        /// <summary>
        /// Always false: the stand-in has no way to validate a licence, whatever stream is given.
        /// </summary>
        public static bool TestCheckRuntimeLicense()
        {
            return false;
        }
    }
}

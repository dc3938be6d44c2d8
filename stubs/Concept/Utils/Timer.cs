// Stand-in for the Concept HMI framework (Concept.Utils): the framework timers' tick setting.
using System.Runtime.CompilerServices;

// Timer is internal and shown only to the service: the viewer imports Concept.Utils together with
// System.Timers and means System.Timers.Timer by "Timer", so a public Concept.Utils.Timer in this
// assembly would make its name ambiguous there (the real framework keeps it out of the viewer's way).
[assembly: InternalsVisibleTo("TlcConnector")]

namespace Concept.Utils
{
    internal static class Timer
    {
        /// <summary>Tick resolution of the framework timers, in milliseconds; only stored.</summary>
        public static int TickResolution { get; set; } = 1;
    }
}

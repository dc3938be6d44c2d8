/*
 * Abstract base for output channels: each subclass names its model interface through
 * TypeModelFullName and implements Write, Enable and Disable. IsEnabled can be changed only from
 * within subclasses.
 */
using System.Diagnostics;
using Concept.Model;
using NLog;
using TlcConnectorApi;
using Process = System.Diagnostics.Process;

namespace TlcConnector
{
    public abstract class IoChannel : DallavelComponent, IIoChannel
    {
        #region Abstract properties

        public abstract string TypeModelFullName { get; }

        #endregion

        #region Abstract methods
        
        public abstract void Write(string data);

        public abstract void Enable();

        public abstract void Disable();
        
        #endregion

        public bool IsEnabled { get; protected set; }
        
        #region Builders
        
        protected IoChannel()
        {
            /* Code manually added from here */

            /* Code manually added to here */
        }
        
        #endregion
    }
}

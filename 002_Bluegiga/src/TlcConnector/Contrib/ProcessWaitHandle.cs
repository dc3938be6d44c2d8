using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TlcConnector.Contrib
{

    /// <summary>
    /// Signals when the wrapped process exits.
    /// </summary>
    internal class ProcessWaitHandle : WaitHandle
    {

        /// <summary>
        /// Constructor for ProcessWaitHandle
        /// </summary>
        /// <param name="processHandle">handle of the process to await</param>
        public ProcessWaitHandle(IntPtr processHandle)
        {
            // ownsHandle false: disposing this wrapper never closes the process handle; the caller
            // must keep it open and close it.
            this.SafeWaitHandle = new SafeWaitHandle(processHandle, false);
        }

    }

}

/*
 * Abstract base for the connector's application outputs, holding the device list, the
 * enabled/enabling/disabling flags and the formatting and write operations that subclasses
 * implement. Write2 turns an instrument serial number into an instrument found on the owning
 * connector and hands it to the abstract Write. The device hooks and application info have empty
 * defaults that subclasses may override.
 */
using Concept.Model;
using Concept.Utils;
using NLog;
using System.Collections.Generic;
using System.Linq;
using TlcConnectorApi;

namespace TlcConnector
{
    public abstract class ApplicationCommunication : DallavelComponent, IApplicationCommunication
    {
        public void Define(IEnumerable<Device> devices)
        {
            // Replaces the whole device sequence; nothing is copied or merged.
            Devices = devices;
        }

        public IEnumerable<Device> Devices { get; set; }

        public bool Enabled { get; protected set; }

        public bool Enabling { get; protected set; }

        public bool Disabling { get; protected set; }

        public abstract bool Available { get; }

        public virtual string GetApplicationInfo(string deviceId)
        {
            return null;
        }


        public abstract string TypeModelFullName { get; }

        public abstract string GetString(InstrumentTlc instrument);

        public abstract string GetEmptyEntry(InstrumentTlc instrument);

        public abstract void Write(InstrumentTlc instrument);

        public void Write2(string intrumentSerial)
        {
            // Finds the instrument through two container levels: this component's container, then
            // that container's owning TlcConnector. When no serial number matches, FirstOrDefault
            // gives null and null is passed to Write.
            var instrument = ((TlcConnector)((ConceptElement)Container).Container).Instruments.FirstOrDefault(x => x.SerialNumber == intrumentSerial);

            Write(instrument);
        }

        public abstract void Start();

        public abstract void Stop();

        /// <summary>
        /// No-op by default; subclasses that track devices override it.
        /// </summary>
        public virtual void AddDevice(Device device)
        {
        }

        public virtual void RemoveDevice(Device device)
        {
        }

        /// <summary>
        /// Maps the interface's Name to the Name inherited from the base component.
        /// </summary>
        string IApplicationCommunication.Name => Name;
    }
}

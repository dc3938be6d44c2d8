// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI hardware events
// (class 7), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Events/Hardware.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Events.Hardware
{
    /// <summary>ble_evt_hardware_io_port_status (class 7, id 0).</summary>
    public class IOPortStatusEventArgs : EventArgs
    {
        public readonly uint timestamp;
        public readonly byte port;
        public readonly byte irq;
        public readonly byte state;

        public IOPortStatusEventArgs(uint timestamp, byte port, byte irq, byte state)
        {
            this.timestamp = timestamp;
            this.port = port;
            this.irq = irq;
            this.state = state;
        }
    }

    /// <summary>ble_evt_hardware_soft_timer (class 7, id 1).</summary>
    public class SoftTimerEventArgs : EventArgs
    {
        public readonly byte handle;

        public SoftTimerEventArgs(byte handle)
        {
            this.handle = handle;
        }
    }

    /// <summary>ble_evt_hardware_adc_result (class 7, id 2).</summary>
    public class ADCResultEventArgs : EventArgs
    {
        public readonly byte input;
        public readonly short value;

        public ADCResultEventArgs(byte input, short value)
        {
            this.input = input;
            this.value = value;
        }
    }

    /// <summary>ble_evt_hardware_analog_comparator_status (class 7, id 3).</summary>
    public class AnalogComparatorStatusEventArgs : EventArgs
    {
        public readonly uint timestamp;
        public readonly byte output;

        public AnalogComparatorStatusEventArgs(uint timestamp, byte output)
        {
            this.timestamp = timestamp;
            this.output = output;
        }
    }
}

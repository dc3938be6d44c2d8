// Stand-in for Bluegiga BGLib (.NET): event-args classes of the BGAPI hardware responses
// (class 7), one per delegate in 002_Bluegiga/src/Bluegiga/BLE/Responses/Hardware.
// Fields hold the packet's parameters in order, under their BGAPI names; uint8array and
// bd_addr are byte[].
using System;

namespace Bluegiga.BLE.Responses.Hardware
{
    /// <summary>ble_rsp_hardware_io_port_config_irq (class 7, id 0).</summary>
    public class IOPortConfigIrqEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortConfigIrqEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_set_soft_timer (class 7, id 1).</summary>
    public class SetSoftTimerEventArgs : EventArgs
    {
        public readonly ushort result;

        public SetSoftTimerEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_adc_read (class 7, id 2).</summary>
    public class ADCReadEventArgs : EventArgs
    {
        public readonly ushort result;

        public ADCReadEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_config_direction (class 7, id 3).</summary>
    public class IOPortConfigDirectionEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortConfigDirectionEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_config_function (class 7, id 4).</summary>
    public class IOPortConfigFunctionEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortConfigFunctionEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_config_pull (class 7, id 5).</summary>
    public class IOPortConfigPullEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortConfigPullEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_write (class 7, id 6).</summary>
    public class IOPortWriteEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortWriteEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_read (class 7, id 7).</summary>
    public class IOPortReadEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte port;
        public readonly byte data;

        public IOPortReadEventArgs(ushort result, byte port, byte data)
        {
            this.result = result;
            this.port = port;
            this.data = data;
        }
    }

    /// <summary>ble_rsp_hardware_spi_config (class 7, id 8).</summary>
    public class SPIConfigEventArgs : EventArgs
    {
        public readonly ushort result;

        public SPIConfigEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_spi_transfer (class 7, id 9).</summary>
    public class SPITransferEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte channel;
        public readonly byte[] data;

        public SPITransferEventArgs(ushort result, byte channel, byte[] data)
        {
            this.result = result;
            this.channel = channel;
            this.data = data;
        }
    }

    /// <summary>ble_rsp_hardware_i2c_read (class 7, id 10).</summary>
    public class I2CReadEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte[] data;

        public I2CReadEventArgs(ushort result, byte[] data)
        {
            this.result = result;
            this.data = data;
        }
    }

    /// <summary>ble_rsp_hardware_i2c_write (class 7, id 11).</summary>
    public class I2CWriteEventArgs : EventArgs
    {
        public readonly byte written;

        public I2CWriteEventArgs(byte written)
        {
            this.written = written;
        }
    }

    /// <summary>ble_rsp_hardware_set_txpower (class 7, id 12).</summary>
    public class SetTxpowerEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_hardware_timer_comparator (class 7, id 13).</summary>
    public class TimerComparatorEventArgs : EventArgs
    {
        public readonly ushort result;

        public TimerComparatorEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_irq_enable (class 7, id 14).</summary>
    public class IOPortIrqEnableEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortIrqEnableEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_io_port_irq_direction (class 7, id 15).</summary>
    public class IOPortIrqDirectionEventArgs : EventArgs
    {
        public readonly ushort result;

        public IOPortIrqDirectionEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_analog_comparator_enable (class 7, id 16).</summary>
    public class AnalogComparatorEnableEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_hardware_analog_comparator_read (class 7, id 17).</summary>
    public class AnalogComparatorReadEventArgs : EventArgs
    {
        public readonly ushort result;
        public readonly byte output;

        public AnalogComparatorReadEventArgs(ushort result, byte output)
        {
            this.result = result;
            this.output = output;
        }
    }

    /// <summary>ble_rsp_hardware_analog_comparator_config_irq (class 7, id 18).</summary>
    public class AnalogComparatorConfigIrqEventArgs : EventArgs
    {
        public readonly ushort result;

        public AnalogComparatorConfigIrqEventArgs(ushort result)
        {
            this.result = result;
        }
    }

    /// <summary>ble_rsp_hardware_set_rxgain (class 7, id 19).</summary>
    public class SetRxgainEventArgs : EventArgs
    {
    }

    /// <summary>ble_rsp_hardware_usb_enable (class 7, id 20).</summary>
    public class UsbEnableEventArgs : EventArgs
    {
        public readonly ushort result;

        public UsbEnableEventArgs(ushort result)
        {
            this.result = result;
        }
    }
}

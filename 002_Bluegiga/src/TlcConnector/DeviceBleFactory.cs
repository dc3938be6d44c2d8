/*
 * Lets callers get a BLE device object without knowing its kind: one factory builds the UWP
 * implementation, the other the Bluegiga one.
 */
namespace TlcConnector
{
    public abstract class DeviceBleFactory
    {
        public abstract DeviceBle GetDeviceBle();
    }

    public class DeviceBleUwpFactory : DeviceBleFactory
    {
        public override DeviceBle GetDeviceBle()
        {
            return new DeviceBleUwp();
        }
    }

    public class DeviceBleBluegigaFactory : DeviceBleFactory
    {
        public override DeviceBle GetDeviceBle()
        {
            return new DeviceBleBluegiga();
        }
    }
}

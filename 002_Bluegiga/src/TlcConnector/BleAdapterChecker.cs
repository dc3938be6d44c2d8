/*
 * Reports whether a usable Bluetooth LE adapter is present, using one of two probes. Builds below
 * 15063 get false at once. When the process and OS bitness differ, it starts an advertisement
 * watcher, and a Stopped event carrying RadioNotAvailable within 100 ms means no adapter.
 * Otherwise it asks the radio API for a Bluetooth radio that is switched on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;
using Windows.Foundation;
using Microsoft.Win32;
using RadioState = Windows.Devices.Radios.RadioState;

namespace TlcConnector
{
    public class BleAdapterChecker
    {
        public static async Task<bool> HasBleAdapter()
        {
            if (Utils.OsVersionBuild() < 15063)
            {
                return false;
            }

            // True for a 32-bit process on 64-bit Windows, or the reverse; only then does the
            // watcher probe replace the radio query.
            if (System.Environment.Is64BitOperatingSystem != System.Environment.Is64BitProcess)
            {

                var watcher = new BluetoothLEAdvertisementWatcher();
                    // we're using a busy wait as the UWP runtime in x86 WOW mode can have a very high interop cost
                    // up to 100ms for a single interop
                    using var watcherStoppedEvent = new ManualResetEvent(false);
                    bool radioNotAvailable = false;
                    TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> receivedHandler = (sender, args) => { };
                    TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> stoppedHandler = (bluetoothLeAdvertisementWatcher, bluetoothLeAdvertisementWatcherStoppedEventArgs) =>
                    {
                        radioNotAvailable =
                            bluetoothLeAdvertisementWatcherStoppedEventArgs.Error ==
                            BluetoothError.RadioNotAvailable;
                        watcherStoppedEvent.Set();
                    };
                    watcher.Received += receivedHandler;
                    watcher.Stopped += stoppedHandler;
                    try
                    {
                        watcher.Start();
                        // Waits at most 100 ms; if Stopped has not fired by then, the flag is
                        // still false and the adapter counts as present.
                        watcherStoppedEvent.WaitOne(100);
                        watcher.Stop();
                        return !radioNotAvailable;
                    }
                    catch (Exception)
                    {
                        // Any failure to start or stop the watcher counts as no adapter.
                        return false;
                    }
                    finally
                    {
                        // avoid leaking delegates
                        watcher.Received -= receivedHandler;
                        watcher.Stopped -= stoppedHandler;
                    }
            }

            var radios = await Radio.GetRadiosAsync();
            // A Bluetooth radio that exists but is switched off gives false, as does having no
            // radios at all.
            return radios.Any(r => r.Kind == Windows.Devices.Radios.RadioKind.Bluetooth && r.State == RadioState.On);
        }
    }
}

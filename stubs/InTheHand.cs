// Stand-in for 32feet.NET 3.x (InTheHand.Net), the Windows Bluetooth library that SerialCommunication's
// private scan() and BluetoothUtils() call. It is not served, and this machine has no Bluetooth radio:
// PrimaryRadio is null and discovery finds no device. Only the members that the library calls are here.
using System;

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        Connectable
    }

    public class BluetoothAddress
    {
    }

    public class BluetoothRadio
    {
        /// <summary>The machine's first Bluetooth radio; null, as there is none here.</summary>
        public static BluetoothRadio PrimaryRadio { get { return null; } }

        public RadioMode Mode { get; set; }

        public BluetoothAddress LocalAddress { get; private set; }
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    public class BluetoothDeviceInfo
    {
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
        }
    }

    public class BluetoothClient
    {
        public BluetoothClient()
        {
        }

        public BluetoothClient(BluetoothEndPoint localEndPoint)
        {
        }

        public BluetoothDeviceInfo[] DiscoverDevicesInRange()
        {
            return new BluetoothDeviceInfo[0];
        }

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return new BluetoothDeviceInfo[0];
        }
    }
}

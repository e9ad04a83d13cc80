// Stand-in for BluetoothComPortFinder, a Windows library that lists the Bluetooth virtual COM ports and
// their direction. It is not served, and this machine has no Bluetooth stack: the ports it reports are
// the ones named in the environment variable BLUETOOTH_COM_PORTS, entries separated by ';', each
// PORT,DIRECTION,NAME (for example "/dev/ttyUSB90,OUTGOING,HC-05;/dev/ttyUSB91,INCOMING,"). Unset means none.
using System;
using System.Collections.Generic;

namespace BluetoothComPortFinder
{
    public class BluetoothComPort
    {
        public enum BtDirection
        {
            INCOMING,
            OUTGOING
        }

        public string PortName { get; private set; }
        public BtDirection Direction { get; private set; }
        public string RemoteServiceName { get; private set; }

        public static IReadOnlyList<BluetoothComPort> FindAll()
        {
            List<BluetoothComPort> ports = new List<BluetoothComPort>();
            string setting = Environment.GetEnvironmentVariable("BLUETOOTH_COM_PORTS") ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split(new[] { ',' }, 3);
                ports.Add(new BluetoothComPort
                {
                    PortName = fields[0],
                    Direction = (BtDirection)Enum.Parse(typeof(BtDirection), fields[1]),
                    RemoteServiceName = fields.Length > 2 ? fields[2] : ""
                });
            }
            return ports;
        }
    }
}

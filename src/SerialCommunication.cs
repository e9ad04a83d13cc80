using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.IO.Ports;
using System.Threading;

public class SerialCommunication : INotifyPropertyChanged
{
    private bool UsingBluetoothModule;
    private string BluetoothModuleName;
    /// <summary>
    /// Setting this always raises PropertyChanged, even when the value is unchanged, on the thread
    /// that sets it.
    /// </summary>
    public string ConnectionStatus { get { return _connectionStatus; } set { _connectionStatus = value; OnPropertyChanged("ConnectionStatus"); } }
    protected virtual void OnPropertyChanged(string property)
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(property));
    }
    public event PropertyChangedEventHandler PropertyChanged;

    public SerialPort SerialClientHandler { get; set; }
    string SerialPortName { get; set; }
    string _connectionStatus = "";
    Guid mUUID = new Guid("2DA0CC0E-1927-4CE8-A6BF-1B7DAF4BB9D4");

    public SerialCommunication()
    {
    }

    /// <summary>
    /// Retrieve all paired bluetooth device Serial Ports (Device to PC)
    /// Lacking of tools like HIDAPI of SerialPort under Windows
    /// prepend Bluetooth Device Name to list elements
    /// </summary>
    private string[] GetBluetoothPort()
    {
        Regex reCOM = new Regex(@"(COM\d+)");
        List<string> devs = new List<string>();

        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"); // does not say which devices associated with which port will have to do a logical match such as correspondance between query outputs
        foreach (ManagementObject service in searcher.Get())
        {
            string name = service["Name"] as string;
            string classGuid = service["ClassGuid"] as string;
            string deviceId = service["DeviceID"] as string;

            if (classGuid != null && deviceId != null)
            {                
                // Only devices in this setup class are considered.
                if (String.Equals(classGuid, "{4d36e978-e325-11ce-bfc1-08002be10318}", StringComparison.InvariantCulture))
                {
                    // The fifth '&'-separated field of the DeviceID, up to its first '_', is read
                    // as a hex address. Entries with fewer fields or a zero address are skipped. A
                    // non-hex value makes Convert.ToUInt64 throw out of this method.
                    string[] split = deviceId.Split('&');
                    if (split.Length > 4)
                    {
                        string last = split[4];
                        string addr = last.Split('_')[0];
                        System.Text.RegularExpressions.Match com = reCOM.Match(name);
                        string comPort = "";
                        // The COM name comes from the device's display name. comPort stays empty
                        // when none is found.
                        if (com.Success) comPort = com.Groups[1].ToString();
                        if (Convert.ToUInt64(addr, 16) > 0)
                        {
                            string remoteName = GetBluetoothRegistryName(addr);
                            // Each entry reads as "<registry name> <address> (<COM port>)". The
                            // name is empty when the registry has no entry.
                            devs.Add(string.Format("{0} {1} ({2})", remoteName, addr, comPort));
                        }
                    }
                }
            }
        }
        return devs.ToArray();
    }

    /// <summary>
    /// Retrieve paired device info from BT registry
    /// </summary>
    private string GetBluetoothRegistryName(string address)
    {
        string remoteName = "";
        string dev_key = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices";
        string adr_key = string.Format(@"{0}\{1}", dev_key, address);
            using (RegistryKey rk_name = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(adr_key))
            {
                if (rk_name != null)
                {
                    // The paired device name is stored as raw bytes and decoded as ASCII.
                    byte[] name = rk_name.GetValue("Name") as byte[];
                    if (name != null)
                        remoteName = Encoding.ASCII.GetString(name);
                }
            }
        return remoteName;
    }

    /// <summary>
    /// check aviailable legacy and Bluetooth virtual serial ports and return an updated array that clear legacy name and shows only the virtual service (Similar to Arduino IDE)
    /// </summary>
    public string[] FindSerialPort()
    {
        // list legacy and BT serial ports currently avbailable
        string[] serial = SerialPort.GetPortNames();
        IReadOnlyList<BluetoothComPortFinder.BluetoothComPort> btports = BluetoothComPortFinder.BluetoothComPort.FindAll();
        List<string> BtincomingPorts = new List<string>();
        var pairedBluetoothPorts = GetBluetoothPort();

        for (int x = 0; x < serial.Length; x++)
        {
            foreach (BluetoothComPortFinder.BluetoothComPort port in btports)
            {
                if (serial[x] == port.PortName)
                {
                    if (port.Direction == BluetoothComPortFinder.BluetoothComPort.BtDirection.INCOMING) // Bluetooth device paired to the PC
                    {
                        // Incoming Bluetooth ports are left out of the list below. List.Remove
                        // drops only the first match for each entry.
                        BtincomingPorts.Add(serial[x]); // Keep out list of incoming ports
                    }
                    else if (port.Direction == BluetoothComPortFinder.BluetoothComPort.BtDirection.OUTGOING) // Bluetooth device connected to the PC
                    {
                        // Outgoing Bluetooth ports are relabelled, for example "COM5(name)(BT)".
                        // connect and BluetoothGetCOMonly rely on the port name ending at the
                        // first '(' and on the "(BT)" marker.
                        serial[x] = port.PortName +"("+port.RemoteServiceName.Trim('\0')+")" + "(BT)"; // we have a name :)
                    }
                }
            }
        }

        // remove incoming bluetooth devices serial ports which have no sense of existing
        List<string> l = serial.ToList<string>();
        // Remove by String
        foreach (string item in BtincomingPorts)
            l.Remove(item);

        return l.ToArray();
        // bluetooth incoming names will be probably defined Port(COM4) if paired but not connected at the current time
        // bluetooth outgoing names should have a name since they are connected / paired to us.
    }

    public string BluetoothGetCOMonly(string text)
    {
        string portName = "";
        // Non-Bluetooth entries give "". IndexOf cannot return -1 here, because "(BT)" itself
        // contains '('.
        if (text.Contains("(BT)"))
        {
            int end = text.IndexOf("(", StringComparison.Ordinal);
            portName = text.Substring(0, end);
        }
        return portName;
    }

    /// <summary>
    /// Connect to the device via serial port
    /// </summary>
    /// <param name="com"> Desired com port </param>
    public void connect(string com)
    {
        // Only the empty string returns early. A null com throws on Contains below.
        if (com == string.Empty) // if com var is empty
        {
            return;
        }
        if (com.Contains("(BT)")) // is bluetooth
        {
            int end = com.IndexOf("(", StringComparison.Ordinal); //endcode last char before space
            SerialPortName = com.Substring(0, end); // get com portname
            UsingBluetoothModule = true; // use bluetooth module
            // The module name keeps the text from the first '(' onward, for example "(name)(BT)",
            // and is shown that way in ConnectionStatus.
            BluetoothModuleName = com.Substring(end, com.Length - end); // get device name
        }
        else
        {
            SerialPortName = com;
            UsingBluetoothModule = false;
        }
        // The port is opened at 115200 baud with a ReceivedBytesThreshold of 1.
        if (TryConnectSerial(115200, 1))
        {
            if (SerialClientHandler != null && SerialClientHandler.IsOpen)
            {
                if (UsingBluetoothModule)
                    ConnectionStatus = "Connected to Serial Port " + SerialClientHandler.PortName + " - " + BluetoothModuleName;
                else
                    ConnectionStatus = "Connected to Serial Port " + SerialClientHandler.PortName;
            }
            else
                MessageBox.Show("The Port Cannot Be Opened", "Serial Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// write command with timeout
    /// </summary>
    /// <param name="command">String to Write in serial</param>
    /// <param name="timeoutms">Timeout ms to wait to get response</param>
    /// <param name="intervalCheckms">Interval loop to check for response before continue</param>
    /// <param name="stringCheck">Check response is valid</param>
    /// <param name="resendtry">How many try before throw error</param>
    /// <returns></returns>
    public bool WriteCommandTimeout(string command, int timeoutms, int intervalCheckms, string stringCheck = "", int resendtry = 2)
    {
        if (!SerialClientHandler.IsOpen)
            return false;
        int timeouts = timeoutms / intervalCheckms; //timeout value converted into a number value
        // Example: timeoutms 3000, intervalCheckms 100 and resendtry 2 give 30 polls and a
        // retrylimit of 15. The command is sent when the counter is 30 and again at 15, so it goes
        // out twice. retrylimit must not be zero, so timeoutms must be at least resendtry *
        // intervalCheckms, or the modulo below throws.
        int retrylimit = timeoutms / resendtry / intervalCheckms; // retry interval
        int timeoutcounter = timeoutms / intervalCheckms;
        string response = "";

        // Stale bytes are dropped so that only replies to this command can end the wait.
        SerialClientHandler.DiscardInBuffer(); // cleanup the serial buffer to not get stuck when PC is not alive and the buffer is full of data
        if (stringCheck == string.Empty)
        {
            // With no stringCheck, any received text ends the wait.
            while (timeouts != 0 && string.IsNullOrEmpty(response)) // check until timeout reached or response is not null
            { 
                // An empty command only polls for incoming data and sends nothing.
                if (command != string.Empty) // retry if no response and threshold is not reached
                {
                    if ((timeoutcounter % retrylimit == 0 || timeoutcounter == 0)) 
                        SerialClientHandler.WriteLine(command);
                }
                Thread.Sleep(intervalCheckms); // wait at least 100ms for the device to proccess command and then get response
                response += SerialClientHandler.ReadExisting(); 
                timeouts--;
                timeoutcounter--;
            }
        }
        else
        {
            // Text builds up across polls, so a match split over two reads is still found.
            while (timeouts != 0 && !response.Contains(stringCheck)) // Silly because if bluetooth or serial module does not work it will keep the command stuck on 100ms forever
            {
                if (command != string.Empty)
                {
                    if ((timeoutcounter % retrylimit == 0 || timeoutcounter == 0))
                        SerialClientHandler.WriteLine(command);
                }
                Thread.Sleep(intervalCheckms); // wait at least 100ms for the device to proccess command and then get response
                response += SerialClientHandler.ReadExisting();
                timeouts--;
                timeoutcounter--;
            }
        }
        // Using up every poll with no reply throws ArgumentNullException, so callers see a timeout as
        // that exception rather than as a false return.
        if(timeouts == 0 && (stringCheck == string.Empty ? string.IsNullOrEmpty(response) : !response.Contains(stringCheck)))
            throw new ArgumentNullException();
        return true;
    }

    /// <summary>
    /// Silly because if bluetooth or serial module does not work it will keep the command stuck on 100ms forever and also same problem on original function
    /// </summary>
    /// <param name="command"></param>
    /// <param name="timeoutms"></param>
    /// <param name="intervalms"></param>
    /// <param name="readline"></param>
    /// <returns></returns>
    public string ReadCommandTimeout(string command, int timeoutms, int intervalms, bool readline = true)
    {
        int timeouts = timeoutms / intervalms;
        string response = "";
        SerialClientHandler.DiscardInBuffer();
        // The command is resent on every pass until a non-empty reply arrives.
        for (; timeouts != 0 && response == string.Empty; timeouts--)
        {
            SerialClientHandler.WriteLine(command);
            Thread.Sleep(intervalms);
            if (readline)
                response = SerialClientHandler.ReadLine();
            else
                response = SerialClientHandler.ReadExisting();
        }
        if(timeouts == 0 && response == string.Empty)
            throw new ArgumentNullException();
        return response;
    }

    public string ReadCommandTimeout(string command, int timeoutms, int intervalms, string check)
    {
        int timeouts = timeoutms / intervalms;
        string response = "";
        SerialClientHandler.DiscardInBuffer();
        Thread.Sleep(intervalms);
        SerialClientHandler.WriteLine(command);
        // The read runs after each sleep, and the command is written only once. If check is empty,
        // Contains is true at once and "" is returned without reading.
        for (; timeouts != 0 && !response.Contains(check); response += SerialClientHandler.ReadExisting(), timeouts--)
        {
            Thread.Sleep(intervalms);
        }
        if (timeouts == 0 && !response.Contains(check))
            throw new ArgumentNullException();
        return response;
    }

    #region serial_interface
    public bool TryConnectSerial()
    {
        try
        {
            // Here ReadTimeout is left at the SerialPort default. The fallback below tries every
            // listed port, incoming Bluetooth ports included.
            if (SerialClientHandler == null)
                SerialClientHandler = new SerialPort() { BaudRate = 115200, WriteTimeout = 3000, NewLine = "\r\n", ReceivedBytesThreshold = 1 };
            if (!SerialClientHandler.IsOpen)
            {
                try
                {
                    SerialClientHandler.PortName = SerialPortName;
                    SerialClientHandler.Open();
                    if (SerialClientHandler.IsOpen)
                        return true;
                }
                catch (Exception)
                {
                    try
                    {
                        // just open available serial port
                        foreach (string com in SerialPort.GetPortNames()) // this is WRONG, it should have to retrieve serial information and use the correct port not opening same device twice or individually
                        {
                            try
                            {
                                SerialClientHandler.PortName = com;
                                SerialClientHandler.Open();
                                if (SerialClientHandler.IsOpen)
                                    return true;
                            }
                            catch (Exception)
                            {
                                // A port that fails to open is passed over for the next one.
                            }
                        }
                    }
                    catch(Exception)
                    {
                        return false;
                    }
                }
            }
            if (SerialClientHandler.IsOpen)
                return true;
            else
                return false;
        }
        catch (Exception)
        {
        }


        return false;
    }

    public bool TryConnectSerial(int baud, int threshold = 60, StopBits bits = StopBits.One, Parity parity = Parity.None, int databits = 8)
    {
        try
        {
            // These settings apply only when the port object is first created. A later call on a
            // closed port opens it with the earlier settings.
            if (SerialClientHandler == null)
                SerialClientHandler = new SerialPort()
                {
                    BaudRate = baud,
                    WriteTimeout = 1000,
                    ReadTimeout = 1000,
                    ReadBufferSize = 2000000,
                    NewLine = "\r\n",
                    ReceivedBytesThreshold = threshold,
                    StopBits = bits,
                    Parity = parity,
                    DataBits = databits
                };
            if (!SerialClientHandler.IsOpen)
            {
                try
                {
                    SerialClientHandler.PortName = SerialPortName;
                    SerialClientHandler.Open();
                    if (SerialClientHandler.IsOpen)
                    {
                        // The caller gets 100 ms after the port opens before it can write.
                        Thread.Sleep(100);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // The requested port failed to open. Every listed port except incoming
                    // Bluetooth ports is tried in turn, and the first one that opens is kept.
                    // SerialPortName is not changed.
                    try
                    {
                        string[] serial = SerialPort.GetPortNames();
                        IReadOnlyList<BluetoothComPortFinder.BluetoothComPort> btports = BluetoothComPortFinder.BluetoothComPort.FindAll();
                        List<string> BtincomingPorts = new List<string>();
                        for (int x = 0; x < serial.Length; x++)
                        {
                            foreach (BluetoothComPortFinder.BluetoothComPort port in btports)
                            {
                                if (serial[x] == port.PortName)
                                {
                                    if (port.Direction == BluetoothComPortFinder.BluetoothComPort.BtDirection.INCOMING) // Bluetooth device paired to the PC
                                    {
                                        BtincomingPorts.Add(serial[x]); // Keep out list of incoming ports
                                    }
                                }
                            }
                        }
                        // remove incoming bluetooth devices serial ports which have no sense of existing
                        List<string> l = serial.ToList<string>();
                        // Remove by String
                        foreach (string item in BtincomingPorts)
                            l.Remove(item);

                        // just open available serial port
                        foreach (string com in l) // this is WRONG, it should have to retrieve serial information and use the correct port not opening same device twice or individually
                        {
                            try
                            {
                                SerialClientHandler.PortName = com;
                                SerialClientHandler.Open();
                                if (SerialClientHandler.IsOpen)
                                    return true;
                            }
                            catch (Exception)
                            {
                                // A port that fails to open is passed over for the next one.
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            else
            {
                // An earlier fallback may have opened some other port while SerialPortName still
                // holds the requested one. A name or baud mismatch here closes that port and
                // reopens on the requested settings.
                if((SerialClientHandler.BaudRate != baud || SerialPortName != SerialClientHandler.PortName))
                {
                    SerialClientHandler.Close();
                    SerialClientHandler.PortName = SerialPortName;
                    SerialClientHandler.BaudRate = baud;
                    SerialClientHandler.ReceivedBytesThreshold = threshold;
                    SerialClientHandler.StopBits = bits;
                    SerialClientHandler.Parity = parity;
                    SerialClientHandler.DataBits = databits;
                    SerialClientHandler.Open();
                    if (SerialClientHandler.IsOpen)
                    {
                        Thread.Sleep(100);
                        return true;
                    }
                    else
                        return false;
                }
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            // Any unexpected error closes the port and reports failure.
            closeSerialPort(SerialClientHandler);
        }


        return false;
    }

    void closeSerialPort(SerialPort serial)
    {
        if (serial.IsOpen)
        {
            // The port is closed on a separate thread that is not waited for, so it may still be
            // open when this returns.
            Thread thread = new Thread(() => CloseSerialOnExit(serial));
            thread.Start();
        }
    }

    private void CloseSerialOnExit(SerialPort serial)
    {
        try
        {
            serial.Close();
        }
        catch (Exception)
        {
        }
    }

    #endregion

    void scan()
    {
        InTheHand.Net.Bluetooth.BluetoothRadio localRadio = InTheHand.Net.Bluetooth.BluetoothRadio.PrimaryRadio;
        localRadio.Mode = InTheHand.Net.Bluetooth.RadioMode.Connectable;

        BluetoothClient cli = new BluetoothClient();

        cli.DiscoverDevicesInRange();
        cli.DiscoverDevices();

    }
    void BluetoothUtils()
    {
        BluetoothRadio radio = BluetoothRadio.PrimaryRadio;
        if (radio == null)
        {
            //Windows7 – SP1 there is no Bluetooth at all
            return;
        }
        BluetoothAddress myAddress = radio.LocalAddress;
        if (myAddress == null)
        {
            //radio is disabled or unavailable
            return;
        }

        List<BluetoothDeviceInfo> items = new List<BluetoothDeviceInfo>();

        var client = new BluetoothClient(new BluetoothEndPoint(myAddress, mUUID));
    }
}

// Example: `Flash PORT FIRMWARE` lists the serial ports, connects to PORT and asks the board for its
// version, then uploads FIRMWARE (.bin or .updt) to the board's bootloader.
using System;
using System.IO;

public static class Flash
{
    public static void Main(string[] args)
    {
        string port = args[0];
        string firmware = args[1];

        SerialCommunication serial = new SerialCommunication();
        Console.WriteLine("Ports: " + string.Join(", ", serial.FindSerialPort()));
        serial.PropertyChanged += (sender, e) => Console.WriteLine(serial.ConnectionStatus);
        serial.connect(port);
        Console.WriteLine("Answer: " + serial.ReadCommandTimeout("version", 2000, 100));
        serial.SerialClientHandler.Close();

        Ymodem.Ymodem ymodem = new Ymodem.Ymodem
        {
            PortName = port.Contains("(BT)") ? serial.BluetoothGetCOMonly(port) : port,
            FileName = Path.GetFileName(firmware),
            Path = firmware,
            DeviceBaudRate = 115200,
            BaudRate = 230400
        };
        ymodem.NowDownloadProgressEvent += (sender, e) => Console.WriteLine("Progress: " + sender + "%");
        ymodem.DownloadResultEvent += (sender, e) => Console.WriteLine("Upload result: " + sender);
        if (ymodem.EnterUploadMenu())
            ymodem.YmodemUploadFile();
        else
            Console.WriteLine("The bootloader did not open: " + ymodem.ErrorText);
    }
}

// Stand-in for the robot's controller board, which this machine does not have. `Device.exe PORT FOLDER`
// opens PORT (one end of a socat pseudo-terminal pair) and answers as the board does, written from what
// the library sends and expects:
// - a text line that it does not know is sent back with "\r\n";
// - a line containing "3640" starts the bootloader's unlock exchange of "5015;HI;LO" lines; unlocked,
//   "1" is answered "OK" and starts a YMODEM receive;
// - a line containing "7329", then "5", "5" opens the update menu ("Ready"); "1" asks for the 64-byte
//   header ("Head"), which is answered "Wait" and starts a YMODEM receive;
// - a receive writes the file into FOLDER under the name from block 0, cut to its size, then the board
//   goes back to where it started.
// It prints one line for each step.
using System;
using System.IO;
using System.Text;
using Ymodem;

public class Device
{
    private enum State { Idle, FirstValue, SecondValue, Compare, Unlocked, Menu, Ready, Header }

    private const byte Stx = 0x02;
    private const byte Eot = 0x04;
    private const byte Ack = 0x06;
    private const byte Nak = 0x15;

    private readonly System.IO.Ports.SerialPort _port;
    private readonly string _folder;
    private readonly StringBuilder _line = new StringBuilder();
    private readonly uint[] _s = new uint[2];
    private volatile bool _stopped;
    private State _state = State.Idle;
    private uint _firstValue;
    private int _matches;
    private int _count;

    public static void Main(string[] args)
    {
        new Device(args[0], args[1]).Run();
    }

    public Device(string portName, string folder)
    {
        _port = new System.IO.Ports.SerialPort(portName, 115200) { ReadTimeout = 300, NewLine = "\r\n" };
        _folder = folder;
    }

    /// <summary>Answers on the port until Stop is called.</summary>
    public void Run()
    {
        _port.Open();
        try {
            while (!_stopped) {
                try {
                    Take((byte)_port.ReadByte());
                }
                catch (TimeoutException) {
                }
            }
        }
        finally {
            _port.Close();
        }
    }

    public void Stop()
    {
        _stopped = true;
    }

    private void Take(byte b)
    {
        switch (_state) {
            case State.Unlocked:
                if (b == '1') {
                    Say("OK");
                    Receive();
                }
                return;
            case State.Menu:
                if (b == '5' && ++_count == 2) {
                    Console.WriteLine("menu");
                    Say("Ready");
                    _state = State.Ready;
                }
                return;
            case State.Ready:
                if (b == '1') {
                    Say("Head");
                    _count = 0;
                    _state = State.Header;
                }
                return;
            case State.Header:
                if (++_count == 64) {
                    Console.WriteLine("header");
                    Say("Wait");
                    Receive();
                }
                return;
        }
        if (b == '\n') {
            TakeLine(_line.ToString());
            _line.Clear();
        }
        else if (b != '\r') {
            _line.Append((char)b);
        }
    }

    private void TakeLine(string line)
    {
        if (line.Contains("3640")) {
            _state = State.FirstValue;
        }
        else if (line.Contains("7329")) {
            _count = 0;
            _state = State.Menu;
        }
        else if (_state != State.Idle && line.StartsWith("5015;")) {
            string[] halves = line.Split(';');
            TakeValue((uint.Parse(halves[1]) << 16) | uint.Parse(halves[2]));
        }
        else if (line.Length > 0) {
            Say(line);
        }
    }

    /// <summary>
    /// The unlock exchange: the first two values seed the two-word state, and each further value must
    /// be the state's next word 1. The third match unlocks; a mismatch starts the exchange over.
    /// </summary>
    private void TakeValue(uint value)
    {
        switch (_state) {
            case State.FirstValue:
                _firstValue = value;
                _state = State.SecondValue;
                Say("11EE");
                break;
            case State.SecondValue:
                _s[1] = _firstValue;
                _s[0] = value;
                _matches = 0;
                _state = State.Compare;
                Say("22DD");
                break;
            default:
                uint x = _s[0];
                uint y = _s[1];
                _s[0] = y;
                x ^= x << 13;
                _s[1] = x ^ y ^ (x >> 17) ^ (y << 5);
                if (value != _s[1]) {
                    _state = State.FirstValue;
                    Say("33CC");
                }
                else if (++_matches < 3) {
                    Say("22DD");
                }
                else {
                    _state = State.Unlocked;
                    Console.WriteLine("unlocked");
                    Say("44BB");
                }
                break;
        }
    }

    /// <summary>
    /// One YMODEM (CRC-16, 1024-byte blocks) session: 'C' every read timeout until block 0 and again until
    /// the first data block, ACK or NAK for each block, ACK for EOT, and the empty block 0 after EOT ends it.
    /// </summary>
    private void Receive()
    {
        string name = null;
        long size = 0;
        byte number = 0;
        bool closing = false;
        MemoryStream received = new MemoryStream();
        byte[] block = new byte[1028];

        Send((byte)'C');
        while (!_stopped) {
            int b;
            try {
                b = _port.ReadByte();
            }
            catch (TimeoutException) {
                if (!closing && received.Length == 0) {
                    Send((byte)'C');
                }
                continue;
            }
            if (b == Eot) {
                closing = true;
                Send(Ack);
                continue;
            }
            if (b != Stx) {
                continue;
            }
            try {
                for (int read = 0; read < block.Length; ) {
                    read += _port.Read(block, read, block.Length - read);
                }
            }
            catch (TimeoutException) {
                Send(Nak);
                continue;
            }
            byte[] data = new byte[1024];
            Array.Copy(block, 2, data, 0, data.Length);
            ushort crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(data);
            if (block[0] != (closing ? 0 : number) || block[1] != 255 - block[0] || crc != (block[1026] << 8 | block[1027])) {
                Send(Nak);
                continue;
            }
            if (closing) {
                received.SetLength(size);
                File.WriteAllBytes(Path.Combine(_folder, name), received.ToArray());
                Console.WriteLine("received " + name + " " + size);
                Send(Ack);
                break;
            }
            Send(Ack);
            if (name == null) {
                string[] fields = Encoding.ASCII.GetString(data).Split('\0');
                name = fields[0];
                size = long.Parse(fields[1]);
                Send((byte)'C');
            }
            else {
                received.Write(data, 0, data.Length);
            }
            number++;
        }
        _line.Clear();
        _state = State.Idle;
    }

    private void Say(string text)
    {
        _port.Write(text + "\r\n");
    }

    private void Send(byte b)
    {
        _port.Write(new[] { b }, 0, 1);
    }
}

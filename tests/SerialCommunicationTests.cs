using System;
using System.Collections.Generic;
using Xunit;

public class SerialCommunicationTests
{
    [Fact]
    public void ConnectOpensThePortAndReportsIt()
    {
        using (PtyBoard board = new PtyBoard()) {
            SerialCommunication serial = new SerialCommunication();
            List<string> changed = new List<string>();
            // Recorded so the test can check that connect raises exactly one change, for
            // ConnectionStatus.
            serial.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            serial.connect(board.Host);

            Assert.True(serial.SerialClientHandler.IsOpen);
            Assert.Equal("Connected to Serial Port " + board.Host, serial.ConnectionStatus);
            Assert.Equal(new[] { "ConnectionStatus" }, changed);
            serial.SerialClientHandler.Close();
        }
    }

    [Fact]
    public void ConnectToABluetoothLabelOpensItsPortAndNamesTheModule()
    {
        using (PtyBoard board = new PtyBoard()) {
            SerialCommunication serial = new SerialCommunication();

            // This is the label form FindSerialPort gives an outgoing Bluetooth port; only the
            // part before the label is expected to be opened, while the status text keeps the
            // label.
            serial.connect(board.Host + "(HC-05)(BT)");

            Assert.Equal(board.Host, serial.SerialClientHandler.PortName);
            Assert.Equal("Connected to Serial Port " + board.Host + " - (HC-05)(BT)", serial.ConnectionStatus);
            serial.SerialClientHandler.Close();
        }
    }

    [Fact]
    public void ConnectWhileConnectedMovesToTheOtherPort()
    {
        using (PtyBoard first = new PtyBoard())
        using (PtyBoard second = new PtyBoard()) {
            SerialCommunication serial = new SerialCommunication();
            serial.connect(first.Host);

            // Each PtyBoard is its own pty pair, so the echo below can only come from the second
            // board.
            serial.connect(second.Host);

            Assert.True(serial.SerialClientHandler.IsOpen);
            Assert.Equal(second.Host, serial.SerialClientHandler.PortName);
            Assert.Equal("Connected to Serial Port " + second.Host, serial.ConnectionStatus);
            Assert.Equal("echo", serial.ReadCommandTimeout("echo", 2000, 100));
            serial.SerialClientHandler.Close();
        }
    }

    [Fact]
    public void ConnectWithNoNameDoesNothing()
    {
        SerialCommunication serial = new SerialCommunication();
        bool changed = false;
        serial.PropertyChanged += (sender, e) => changed = true;

        // An empty name is expected to leave the handler null, the status "" and no event raised.
        serial.connect("");

        Assert.Null(serial.SerialClientHandler);
        Assert.Equal("", serial.ConnectionStatus);
        Assert.False(changed);
    }

    [Fact]
    public void FindSerialPortRelabelsOutgoingBluetoothPortsAndLeavesOutIncomingOnes()
    {
        // One outgoing and one incoming entry; the PtyBoards below create these port paths without
        // a board answering on them.
        Environment.SetEnvironmentVariable("BLUETOOTH_COM_PORTS", "/dev/ttyUSB90,OUTGOING,HC-05;/dev/ttyUSB91,INCOMING,");
        try {
            using (new PtyBoard(false, "/dev/ttyUSB90"))
            using (new PtyBoard(false, "/dev/ttyUSB91")) {
                string[] ports = new SerialCommunication().FindSerialPort();

                Assert.Contains("/dev/ttyUSB90(HC-05)(BT)", ports);
                Assert.DoesNotContain("/dev/ttyUSB90", ports);
                Assert.DoesNotContain(ports, port => port.StartsWith("/dev/ttyUSB91"));
            }
        }
        finally {
            // Cleared even on failure, since unset means no Bluetooth ports for the tests that
            // follow.
            Environment.SetEnvironmentVariable("BLUETOOTH_COM_PORTS", null);
        }
    }

    [Fact]
    public void BluetoothGetCOMonlyTakesThePortOutOfALabel()
    {
        SerialCommunication serial = new SerialCommunication();

        Assert.Equal("COM5", serial.BluetoothGetCOMonly("COM5(HC-05)(BT)"));
        // A name without a label gives "", not the name, which is why Flash checks for "(BT)"
        // before calling it.
        Assert.Equal("", serial.BluetoothGetCOMonly("COM5"));
    }

    [Fact]
    public void WriteCommandTimeoutWaitsForTheReply()
    {
        using (PtyBoard board = new PtyBoard()) {
            SerialCommunication serial = new SerialCommunication();
            serial.connect(board.Host);

            Assert.True(serial.WriteCommandTimeout("ping", 1000, 50));
            // With a fourth argument the reply must contain that text; the echo "status" does.
            Assert.True(serial.WriteCommandTimeout("status", 1000, 50, "status"));
            // "never" is never echoed, and the test expects ArgumentNullException rather than
            // false.
            Assert.Throws<ArgumentNullException>(() => serial.WriteCommandTimeout("status", 500, 50, "never"));
            serial.SerialClientHandler.Close();
        }
    }

    [Fact]
    public void ReadCommandTimeoutReturnsTheAnswer()
    {
        using (PtyBoard board = new PtyBoard()) {
            SerialCommunication serial = new SerialCommunication();
            serial.connect(board.Host);

            Assert.Equal("version", serial.ReadCommandTimeout("version", 2000, 100));
            // Only containment is asserted for the answer when the fourth argument is given.
            Assert.Contains("battery", serial.ReadCommandTimeout("battery", 2000, 100, "battery"));
            serial.SerialClientHandler.Close();
        }
    }

    [Fact]
    public void TryConnectSerialReopensTheChosenPort()
    {
        using (PtyBoard board = new PtyBoard()) {
            SerialCommunication serial = new SerialCommunication();
            serial.connect(board.Host);
            serial.SerialClientHandler.Close();

            // No name is passed: the port chosen by the earlier connect is expected to be reopened
            // after Close.
            Assert.True(serial.TryConnectSerial());

            Assert.Equal(board.Host, serial.SerialClientHandler.PortName);
            Assert.Equal("again", serial.ReadCommandTimeout("again", 2000, 100));
            serial.SerialClientHandler.Close();
        }
    }
}

/*
 * Checks Crc16Ccitt started from zero against the CRC-16/XMODEM check value of "123456789", as a
 * number and as bytes in BitConverter's host order.
 */
using System;
using System.Text;
using Xunit;
using Ymodem;

public class Crc16CcittTests
{
    [Fact]
    public void ChecksumOfTheCheckStringIsCrc16Xmodem()
    {
        Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
        byte[] check = Encoding.ASCII.GetBytes("123456789");

        Assert.Equal(0x31C3, crc.ComputeChecksum(check));
        Assert.Equal(BitConverter.GetBytes((ushort)0x31C3), crc.ComputeChecksumBytes(check));
    }
}

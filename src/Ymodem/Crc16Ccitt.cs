/*
 * Builds a 256-entry lookup table for the polynomial 4129 (0x1021) once at construction, then
 * folds each input byte into the running value through one table lookup, starting from the chosen
 * initial value.
 */
using System;
using System.Linq;

namespace Ymodem
{
	public class Crc16Ccitt
	{
		private const ushort Poly = 4129;
		private readonly ushort _initialValue;
		private readonly ushort[] _table = new ushort[256];

		public ushort ComputeChecksum(byte[] bytes)
		{
			return bytes.Aggregate(_initialValue, (current, t) => (ushort)((current << 8) ^ (_table[((current >> 8) ^ (0xff & t))])));
		}

		public byte[] ComputeChecksumBytes(byte[] bytes)
		{
			// BitConverter follows the machine's byte order, so on little-endian hosts index 0
			// holds the low byte.
			return BitConverter.GetBytes(ComputeChecksum(bytes));
		}

		public Crc16Ccitt(InitialCrcValue initialValue)
		{
			_initialValue = (ushort)initialValue;

			ushort temp;
			ushort a;

			for (var i = 0; i < _table.Length; ++i) {
				temp = 0;
				a = (ushort)(i << 8);

				for (var j = 0; j < 8; ++j) {
					if (((temp ^ a) & 0x8000) != 0) {
						temp = (ushort)((temp << 1) ^ Poly);
					}
					else {
						temp <<= 1;
					}
					a <<= 1;
				}
				_table[i] = temp;
			}
		}
	}
}

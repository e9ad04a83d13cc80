namespace Ymodem
{
	/// <summary>
	/// Start value of the CRC-16 register. YMODEM starts from zero.
	/// </summary>
	public enum InitialCrcValue
	{
		Zeros = 0
	}
}

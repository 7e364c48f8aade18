namespace CommunicationApp
{
	public enum InitialCrcValue { Zeros = 0x0000 }

	/// <summary>
	/// CRC-16-CCITT (polynomial 0x1021, not reflected), the checksum of YMODEM's CRC packets.
	/// </summary>
	public class Crc16Ccitt
	{
		private const ushort polynomial = 0x1021;
		private readonly ushort initialValue;

		public Crc16Ccitt(InitialCrcValue initialValue)
		{
			this.initialValue = (ushort)initialValue;
		}

		/// <summary>
		/// Returns the CRC high byte first, in the order YMODEM sends it.
		/// </summary>
		public byte[] ComputeChecksumBytes(byte[] bytes)
		{
			ushort crc = initialValue;
			foreach (byte b in bytes)
			{
				crc ^= (ushort)(b << 8);
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ polynomial) : (ushort)(crc << 1);
				}
			}
			return new byte[] { (byte)(crc >> 8), (byte)crc };
		}
	}
}

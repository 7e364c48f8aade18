namespace CommunicationApp
{
	// YMODEM control characters, cast to byte where they are sent or compared.
	public enum ACK : byte { ACK = 0x06 }

	public enum EOT : byte { EOT = 0x04 }
}

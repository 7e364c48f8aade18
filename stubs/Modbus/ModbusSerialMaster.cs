// Stand-in for the NModbus4 library (Modbus.Device), which the package registry here does not
// serve: the members that MainForm calls, as a working Modbus RTU master over the SerialPort it
// is given (function 3, read holding registers; function 16, write multiple registers).
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Modbus.Device
{
	public interface IModbusMaster
	{
		ModbusTransport Transport { get; }
		ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
		void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
	}

	public class ModbusTransport
	{
		private readonly SerialPort port;

		internal ModbusTransport(SerialPort port)
		{
			this.port = port;
		}

		public int ReadTimeout
		{
			get { return port.ReadTimeout; }
			set { port.ReadTimeout = value; }
		}

		public int WriteTimeout
		{
			get { return port.WriteTimeout; }
			set { port.WriteTimeout = value; }
		}

		// Further tries after a timeout or a bad reply.
		public int Retries { get; set; }

		public int WaitToRetryMilliseconds { get; set; }
	}

	public class ModbusSerialMaster : IModbusMaster
	{
		private readonly SerialPort port;

		private ModbusSerialMaster(SerialPort port)
		{
			this.port = port;
			Transport = new ModbusTransport(port);
		}

		public ModbusTransport Transport { get; }

		public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
		{
			return new ModbusSerialMaster(serialPort);
		}

		public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
		{
			byte[] request = { slaveAddress, 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints };
			// Reply: address, function, byte count, two bytes a register, CRC.
			byte[] reply = Execute(request, 5 + 2 * numberOfPoints);
			ushort[] registers = new ushort[numberOfPoints];
			for (int i = 0; i < numberOfPoints; i++)
			{
				registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
			}
			return registers;
		}

		public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
		{
			byte[] request = new byte[7 + 2 * data.Length];
			request[0] = slaveAddress;
			request[1] = 16;
			request[2] = (byte)(startAddress >> 8);
			request[3] = (byte)startAddress;
			request[4] = (byte)(data.Length >> 8);
			request[5] = (byte)data.Length;
			request[6] = (byte)(2 * data.Length);
			for (int i = 0; i < data.Length; i++)
			{
				request[7 + 2 * i] = (byte)(data[i] >> 8);
				request[8 + 2 * i] = (byte)data[i];
			}
			// Reply: address, function, start address, quantity, CRC.
			Execute(request, 8);
		}

		/// <summary>
		/// Sends the request with its CRC and returns the checked reply, trying again after a
		/// timeout or a bad reply; the last failure is thrown.
		/// </summary>
		private byte[] Execute(byte[] request, int replyLength)
		{
			byte[] frame = new byte[request.Length + 2];
			Array.Copy(request, frame, request.Length);
			SetCrc(frame);
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					port.DiscardInBuffer();
					port.Write(frame, 0, frame.Length);
					return ReadReply(request, replyLength);
				}
				catch (Exception e) when (e is TimeoutException || e is InvalidDataException)
				{
					if (attempt >= Transport.Retries)
					{
						throw;
					}
					Thread.Sleep(Transport.WaitToRetryMilliseconds);
				}
			}
		}

		private byte[] ReadReply(byte[] request, int replyLength)
		{
			byte[] reply = new byte[replyLength];
			ReadExactly(reply, 0, 2);
			if (reply[1] == (request[1] | 0x80))
			{
				// Exception reply: address, function | 0x80, exception code, CRC.
				ReadExactly(reply, 2, 3);
				CheckCrc(reply, 5);
				throw new InvalidOperationException("Modbus slave " + reply[0] + " answered function " + request[1] + " with exception code " + reply[2] + ".");
			}
			ReadExactly(reply, 2, replyLength - 2);
			if (reply[0] != request[0] || reply[1] != request[1] || (request[1] == 3 && reply[2] != replyLength - 5))
			{
				throw new InvalidDataException("Unexpected Modbus reply.");
			}
			CheckCrc(reply, replyLength);
			return reply;
		}

		private void ReadExactly(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int read = port.Read(buffer, offset, count);
				offset += read;
				count -= read;
			}
		}

		private static void CheckCrc(byte[] frame, int length)
		{
			ushort crc = Crc(frame, length - 2);
			if (frame[length - 2] != (byte)crc || frame[length - 1] != (byte)(crc >> 8))
			{
				throw new InvalidDataException("Modbus reply with a bad CRC.");
			}
		}

		// Writes the CRC into the frame's last two bytes, low byte first.
		private static void SetCrc(byte[] frame)
		{
			ushort crc = Crc(frame, frame.Length - 2);
			frame[frame.Length - 2] = (byte)crc;
			frame[frame.Length - 1] = (byte)(crc >> 8);
		}

		// CRC-16/Modbus: reflected polynomial 0xA001, start value 0xFFFF.
		private static ushort Crc(byte[] data, int count)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < count; i++)
			{
				crc ^= data[i];
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
				}
			}
			return crc;
		}
	}
}

/*
 * Drives a firmware update over one serial port in two protocols: Modbus RTU through NModbus to
 * find and query a device, and a byte-command bootloader that takes the image by YMODEM. Connect
 * first tests for a bootloader answering 'e' at 115200 baud and otherwise scans Modbus addresses,
 * filling EvteRexDevice and picking a firmware file. "start programming" writes registers that put
 * the device into its bootloader, records the job in flash.dat, runs the upload on a task, then
 * sends 's' to return to the application. serialPort, masterRTU and the flags below are shared by
 * the UI handlers and the upload task, and every method changes the port's baud rate, stop bits
 * and timeouts to suit the protocol it speaks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using Modbus.Device;
using System.Security.AccessControl;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Globalization;


namespace CommunicationApp
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// True while an upload task runs: button2_Click turns away further clicks,
		/// JumpToApplication refuses to switch, and Esc can set abortFlag only then.
		/// </summary>
		private bool uploadFlag = false;
		/// <summary>
		/// Set by Esc; the packet loop checks it after each acknowledged block, and button2_Click
		/// sends 'a' and clears it once the task ends.
		/// </summary>
		private bool abortFlag = false;
		/// <summary>
		/// Set by the file dialog, by SearchForFirmwareData after a Modbus connect, or from
		/// flash.dat when a bootloader is found.
		/// </summary>
		private string binaryFilePath = "";
		/// <summary>
		/// Selects what button1 does: open and probe when false, close the port when true.
		/// </summary>
		private bool connected = false;
		private bool uploadValid = false;
        private bool deviceUnknown = false;
		private bool noDeviceDetected = false;
		/// <summary>
		/// Needed together with an existing file and uploadValid before button2_Click starts an
		/// upload.
		/// </summary>
		private bool binaryFileChoosenFlag = false;
		/// <summary>
		/// Set only by the upload catch; HandleFileUpload clears it after reporting the failure.
		/// </summary>
		private bool updateFailed = false;
		private readonly String flashDatPath = Application.StartupPath + "//flash.dat";

		private Task _sendTask;
		/// <summary>
		/// Rebuilt by OpenSerialCommunication and again by CheckModbusMode; both wrap the same
		/// serialPort, so port settings changed elsewhere apply to Modbus traffic too.
		/// </summary>
		private Modbus.Device.IModbusMaster masterRTU;
		private Device EvteRexDevice = new Device();
		/// <summary>
		/// Lets SetDeviceIntoBootloaderMode skip the Modbus steps when connect already found a
		/// bootloader.
		/// </summary>
		private bool deviceInBootloaderMode = false;


		public MainForm() /*Constructor */
		{
			InitializeComponent();
			// Progress, labels and the log are changed from the upload task through OnUiThread;
			// cross-thread checks are turned off.
			Control.CheckForIllegalCrossThreadCalls = false;
			richTextBox1.HideSelection = false;  //always show selected text
			ShowSerialPorts();
			ShowSerialBaudrates();

			// Lets the form see key presses before focused controls do, so Esc reaches
			// MainForm_KeyDown.
			KeyPreview = true;
            button2.Enabled = false;
            button3.Enabled = true;
            comboBox2.Enabled = true;
			// Index 2 of the list from ShowSerialBaudrates, so 38400 baud is preselected.
			comboBox2.SelectedIndex = 2;
		}

		private void button1_Click(object sender, EventArgs e)
		{
			if (connected == false)
			{
				// On success the port is open at the chosen baud with a first masterRTU; on
				// failure nothing is logged here beyond what OpenSerialCommunication writes.
				if (OpenSerialCommunication())   
				{
					// CheckBootloaderMode returns 1 on an echoed 'e' and -1 on timeout; it leaves
					// the port at 115200 baud, which CheckModbusMode resets to the chosen rate.
					if (CheckBootloaderMode() != 1)
					{
                        noDeviceDetected = false;
						int deviceFound = CheckModbusMode();

						if (0 == deviceFound)
						{
							MessageBox.Show("No device in modbus mode detected.");
							noDeviceDetected = true;
							serialPort.Close();
							connected = false;
							deviceInBootloaderMode = false;
							button1.Text = "Connect";
							button2.Enabled = false;
							log("Close COM- Port.");
							return;
						}		

						// -1 means the scan stopped at a second responding address.
						if(-1 == deviceFound)
						{
							MessageBox.Show("Too many devices in modbus mode detected. Make sure that only one device is connected.");
							serialPort.Close();
							return;
						}

						// CheckModbusMode returns 10002 or 10003 for a single known device, so the
						// default branch is reached only by other nonzero values.
						switch (deviceFound)
						{
							case 10002:
								log("connection test succeeded!");
								log("FSM1 detected.");
								break;
							case 10003:
								log("connection test succeeded!");
								log("FPP1 detected.");
								break;
							default:
								log("Device unknown. Connect another device.");
								deviceUnknown = true;
								break;
						}

						if (deviceUnknown == false && noDeviceDetected == false)
						{
							button1.Text = "Disconnect";
							connected = true;
							// Longer timeouts after the fast scan, since later calls go to one
							// known address and must not fail on a slow reply.
							serialPort.ReadTimeout = 2000;
							serialPort.WriteTimeout = 2000;

							masterRTU.Transport.ReadTimeout = 300;
							masterRTU.Transport.WriteTimeout = 300;
							masterRTU.Transport.Retries = 3;
							masterRTU.Transport.WaitToRetryMilliseconds = 200;

							EvteRexDevice.FirmwareVersion = DeviceGetFirmwareVersion();
							// -1 is the value DeviceGetFirmwareVersion returns when its register
							// read throws, so the port is closed as on disconnect.
							if (-1 == EvteRexDevice.FirmwareVersion)
							{
                                serialPort.Close();
                                connected = false;
                                deviceInBootloaderMode = false;
                                button1.Text = "Connect";
                                button2.Enabled = false;
                                log("Close COM- Port.");
							}
							else
							{
								log(" Device ID: " + EvteRexDevice.DeviceID.ToString() + " Modbusaddress: " + EvteRexDevice.ModbusAddress.ToString()
									+ " Firmware version: " + EvteRexDevice.FirmwareVersion.ToString(CultureInfo.InvariantCulture));
								SearchForFirmwareData();
							}

						}
					}
					else
					{
                        deviceInBootloaderMode = true;
                        connected = true;
						button1.Text = "Disconnect";

						// flash.dat is written just before the bootloader flag is set and deleted
						// after a good jump back to the application, so finding it here means the
						// last update did not finish. Line 0 holds the category, line 1 the file path.
						if (File.Exists(flashDatPath))
						{
							string[] lines = File.ReadAllLines(flashDatPath);
							// The category restored here is what button2_Click checks before it
							// allows an upload.
							EvteRexDevice.CategoryNumber = Convert.ToInt32(lines[0]);
							binaryFilePath = lines[1];
							log("Last firmware update failed.");
						}

						// The path may come from flash.dat above or from an earlier file choice;
						// with neither, button2 stays disabled.
						if (File.Exists(binaryFilePath))
							{
								log("Click \"start programming\" to execute the update or choose another firmware file to upload.");
								binaryFileChoosenFlag = true;
								button2.Enabled = true;
							}
					}
				}
			}
			else
			{
				// Disconnect leaves binaryFilePath and EvteRexDevice as they were.
				serialPort.Close();
				connected = false;
				deviceInBootloaderMode = false;
                button1.Text = "Connect";
				button2.Enabled = false;
				log("Close COM- Port.");
            }
		}
		void ShowSerialPorts()
		{
			// Filled once at startup; ports added later are not listed.
			string[] ports = SerialPort.GetPortNames();
			comboBox1.Items.AddRange(ports);
		}
	
		void ShowSerialBaudrates()
		{
			string[] baudrates = { "9600", "19200", "38400", "115200" };
			comboBox2.Items.AddRange(baudrates);
		}


		/// <summary>
		/// Returns true with the port open; the short timeouts here last only until CheckModbusMode
		/// builds a new master.
		/// </summary>
		bool OpenSerialCommunication()
		{
			try
			{
				try
				{
					serialPort.PortName = comboBox1.Text;
					serialPort.BaudRate = Convert.ToInt32(comboBox2.Text);
					serialPort.Open();
					masterRTU = ModbusSerialMaster.CreateRtu(serialPort);
					masterRTU.Transport.WaitToRetryMilliseconds = 25;
					masterRTU.Transport.ReadTimeout = 25;
					masterRTU.Transport.Retries = 5;
					log("Open COM- Port.");
					return true;
				}
				catch (Exception caught)
				{
					// The inner catch takes every exception from the setup, including a
					// non-numeric baud text, and closes the port so the next click can try again.
					Console.WriteLine(String.Format("{0} caught.", caught));
					serialPort.Close();
				}
			}
			catch (ArgumentException ae)
			{
				handleException(ae);
			}
			return false;
		}
		void handleException(System.ArgumentException e)
		{
			log(e.ToString());
		}
		void log(string data)
		{
			// Time stamps are UTC; BeginInvoke queues lines from the upload task in the order they
			// were logged.
			OnUiThread(() => richTextBox1.AppendText(DateTime.UtcNow.ToLongTimeString() + " " + data + "\n"));
		}

		/// <summary>
		/// Runs a change of the form's controls on the UI thread: Mono's X11 driver hangs or
		/// fails when the upload task draws them itself.
		/// </summary>
		void OnUiThread(Action change)
		{
			if (InvokeRequired)
			{
				BeginInvoke(change);
			}
			else
			{
				change();
			}
		}

		public byte[] GetByteArrayFromBinaryFile(string path)
		{
			// Reads the whole image into memory so its length is known for the YMODEM header and
			// progress bar.
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				MemoryStream ms = new MemoryStream();
				fs.CopyTo(ms);
				return ms.ToArray();
			}
		}


		/// <summary>
		/// Sends one file in YMODEM 1K blocks: header block 0 with name and size, numbered
		/// 1024-byte data blocks each waiting for ACK, EOT, then an all-zero block 0 that ends the
		/// batch. Returns false on a missing ACK or any exception.
		/// </summary>
		public bool YmodemUploadFile(string path)
		{
			int packetNumber = 0;		//packetNumber starts at 0;
			int invertedPacketNumber = 255;
			byte[] data = new byte[1024];
			byte[] CRC = new byte[2];
			const int dataSize = 1024;
			const int crcSize = 2;


			Stream stream = new MemoryStream(GetByteArrayFromBinaryFile(path));
			
			
			try
			{
				//init progressbar for packets containing 1024 bytes each, plus two packets for information and closing
				// One step per data packet plus header and closing packet; a 2500-byte file gives
				// 2500/1024 + 2 = 4.
				int maximum = (int)stream.Length / dataSize + 2;
				OnUiThread(delegate
				{
					progressBar1.Value = 0;
					progressBar1.Style = ProgressBarStyle.Blocks;
					progressBar1.Minimum = 0;
					progressBar1.Step = 1;
					progressBar1.Maximum = maximum;
				});

				// The receiver asks for CRC mode by sending 'C'; other bytes are discarded, and
				// each read waits up to the ReadTimeout set by HandleFileUpload.
				Console.WriteLine("Wait for YMODEM-Start-Sequenz.");
				while (serialPort.ReadByte() != 'C');

				Console.WriteLine("Start YMODEM-Transfer.");
				
				SendYmodemInitialPacket(0x02, packetNumber, invertedPacketNumber, data, dataSize, path, stream, CRC, crcSize);

				log("Erase Flash...");
				OnUiThread(() => label5.Text = "Erase Flash...");

				// After the header the receiver sends ACK, then 'C' to ask for the first data
				// block; the label reads "Erase Flash..." while waiting.
				if(serialPort.ReadByte()!=(byte)ACK.ACK)
				{
					Console.WriteLine("Can't send the initial packet.");
					return false;
				}

				if (serialPort.ReadByte() != (byte)'C')
				{
					return false;
				}

				int size = 0;

				do
				{
					// A short read happens only at the end of the file; the rest of the block is
					// zero-filled so the CRC and the sent frame cover exactly 1024 bytes.
					size = stream.Read(data, 0, dataSize);
					// A file whose length is a multiple of 1024 ends here on the extra read that
					// returns 0.
					if (size == 0)
					{
						break;
					}
					if (size < dataSize)
					{
						for (int i = size; i < dataSize; i++)
						{
							data[i] = 0;
						}
					}

					//Packetnumber ranging from 0 to 255 so in case of a larger file the packetnumber switches from 255 back to 0
					packetNumber++;
					if(packetNumber > 255)
					{
						// Block numbers go 1, 2, ... 255, 0, 1; e.g. the 256th data block is sent
						// as 0 with inverse 255.
						packetNumber = packetNumber - 256;
					}

					//update label, progressbar and console for each packet being sent
					string packetText = packetNumber.ToString() + " / " + maximum.ToString();
					OnUiThread(() => label5.Text = packetText);
					Console.WriteLine("Send packetnumber: " + packetNumber.ToString());
					OnUiThread(() => progressBar1.Value++);

					// YMODEM carries the complement so the receiver can check the number; for
					// block 3 this is 252.
					invertedPacketNumber = (255 - (packetNumber));

					//Calculate CRC
					Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
					CRC = crc.ComputeChecksumBytes(data);

					SendYmodemPacket(0x02, packetNumber, invertedPacketNumber, data, dataSize, CRC, crcSize);


					if (serialPort.ReadByte() != (byte)ACK.ACK)
					{
						Console.WriteLine("Couldn't send a packet.");
						return false;
					}
						
					
				} while (size == dataSize && !abortFlag);

				//send EOT i.e. to terminate a file transaction
				serialPort.Write(new byte[] { (byte)EOT.EOT }, 0, 1);


				packetNumber = 0;
				invertedPacketNumber = 255;
				data = new byte[dataSize];
				CRC = new byte[crcSize];

				sendYmodemClosingPacket(0x02, packetNumber, invertedPacketNumber, data, dataSize, CRC, crcSize);

				if(serialPort.ReadByte()!= (byte)ACK.ACK)
				{
					Console.WriteLine("Can't complete the transfer.");
					return false;
				}
			}
			catch (Exception caught)
			{
				Console.WriteLine(String.Format("{0} caught.", caught));
				log("Firmwareupdate failed. Try again.");
				updateFailed = true;
			}
			finally
			{
				stream.Close();
			}

			// Also runs after the catch; early returns skip it.
			OnUiThread(() => progressBar1.Value = progressBar1.Maximum);
			Console.WriteLine("Finished file transfer.");

			if (updateFailed)
			{
				return false;
			}
				return true;
		}

		/// <summary>
		/// Builds block 0: file name bytes, a NUL, the length in decimal ASCII, a NUL, then zeros.
		/// For "a.bin" of 2500 bytes the block starts "a.bin\0" "2500\0" and is padded to 1024.
		/// </summary>
		private void SendYmodemInitialPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, string path, Stream fileStream, byte[] CRC, int crcSize)
		{
			String fileName = Path.GetFileName(path);
			String fileSize = fileStream.Length.ToString();

			int fileNameLength = 0;
			int fileSizeLength = 0;

			while((fileNameLength < fileName.Length) && (fileName[fileNameLength] != '\0'))
			{
				data[fileNameLength] = (byte)fileName[fileNameLength];
				fileNameLength++;
			}
			// The NUL ends the name field; the size starts right after it.
			data[fileNameLength] = (byte)('\0');

			while ((fileSizeLength < fileSize.Length) && (fileSize[fileSizeLength] != '\0'))
			{
				data[fileNameLength + 1 + fileSizeLength] = (byte)fileSize[fileSizeLength];
				fileSizeLength++;
			}

			data[fileNameLength + 1 + fileSizeLength] = (byte)('\0');

			for (int i = fileNameLength + 1 + fileSizeLength + 1; i < dataSize; i++)
			{
				data[i] = 0;
			}

			//compute CRC
			Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
			CRC = crc.ComputeChecksumBytes(data);

			SendYmodemPacket(STX, packetNumber, invertedPacketNumber, data, dataSize, CRC, crcSize);
		}

		/// <summary>
		/// Called with block number 0, inverse 255 and a fresh all-zero block, which YMODEM treats
		/// as the end of the batch.
		/// </summary>
		private void sendYmodemClosingPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, byte[] CRC, int crcSize)
		{
			//Compute CRC
			Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
			CRC = crc.ComputeChecksumBytes(data);

			SendYmodemPacket(STX, packetNumber, invertedPacketNumber, data, dataSize, CRC, crcSize);
		}

		private bool ChooseBinaryFile()
		{
			// Starts in the same encryptedFiles folder that SearchForFirmwareData scans.
			openFileDialog1.InitialDirectory = Application.StartupPath + "//encryptedFiles";
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				binaryFilePath = openFileDialog1.FileName;
				if (File.Exists(binaryFilePath))
				{
					log("Upload file: " + binaryFilePath);
					binaryFileChoosenFlag = true;
					return true;
				}
				else
				{
					binaryFilePath = "";
					log("DialogFilePath:" + openFileDialog1.FileName);
					log("BinaryFilePath:" + binaryFilePath);
					log("Invalid filepath or filepath not chosen!");
					return false;
                }
			}
			return false;
		}

		/// <summary>
		/// Upload sequence: check the file name against the device category, switch the device into
		/// its bootloader, run HandleFileUpload on a pool thread and await it so the form keeps
		/// handling Esc, then tidy up and jump back to the application.
		/// </summary>
		private async void button2_Click(object sender, EventArgs e)
		{
			if (!uploadFlag)
			{
				switch (EvteRexDevice.CategoryNumber)
				{
					case 10002://FSM1					
					case 10003:// FPP1
						// Accepts only files whose path contains "FSM1_FPP1", the same marker
						// SearchForFirmwareData looks for.
						uploadValid = binaryFilePath.Contains("FSM1_FPP1");
						break;
				}

				if(true == (binaryFileChoosenFlag && File.Exists(binaryFilePath) && uploadValid))
				{
					if (SetDeviceIntoBootloaderMode())
					{
						uploadFlag = true;
						_sendTask = Task.Factory.StartNew(delegate
						{
							HandleFileUpload();
						});
						await _sendTask;
                    }
					else
					{
						log("Can not set device into admin mode.");
                    }
				}
				else
				{
					log("invalid file");
				}
			}
			else
			{
				log("upload already in progress");
				return;
			}

			if (abortFlag)
			{
				// Sent to the bootloader after the task ends when Esc stopped the loop early.
				serialPort.Write("a");
				abortFlag = false;
				log("upload canceled");
			}
			uploadFlag = false;
			progressBar1.Value = 0;
			label5.Text = "";
			// Blocks the UI thread for two seconds before the 's' command.
			Thread.Sleep(2000);
			// Runs after every click but one made during an upload, even a failed or refused one,
			// to bring the device back to its application.
			JumpToApplication();
		}
		/// <summary>
		/// Runs on the upload task: sends 'e' and waits up to 10 s for the echo, sends '1', then
		/// runs the YMODEM transfer; a timeout is reported as the device not being in bootloader
		/// mode.
		/// </summary>
		private void HandleFileUpload()
		{
			try
			{
				serialPort.Write("e");
				serialPort.ReadTimeout = 10000;

				while (serialPort.ReadByte() != (byte)'e') ;
				serialPort.Write("1");
				log("Start upload...");

				OnUiThread(() => this.Cursor = Cursors.AppStarting);
				if (File.Exists(binaryFilePath))
				{
					if (YmodemUploadFile(binaryFilePath))
                    {
						log("upload finished");
                    }
					else
                    {
						log("upload failed");
						// Cleared so the next upload does not start out marked as failed.
						updateFailed = false;
					}
				}
				else
				{
					log("invalid filepath or filepath not choosen!");
				}
				OnUiThread(() => this.Cursor = Cursors.Default);
			}
			catch (System.TimeoutException texc)
			{
				MessageBox.Show("Device is not in bootloader mode.");
			}
			catch (Exception caught)
			{
				Console.WriteLine(String.Format("{0} caught.", caught));
				log("upload failed");
				OnUiThread(() => this.Cursor = Cursors.Default);
			}
		}

		private void JumpToApplication()
		{
			if (!uploadFlag)
			{
				try
				{
					serialPort.ReadTimeout = 2000;
					// Bytes other than the 's' echo are skipped; each read waits at most 2 s
					// before the timeout catch.
					serialPort.Write("s");
					while (serialPort.ReadByte() != (byte)'s') ;
					log("Switched from bootloader to application...");
					if (File.Exists(flashDatPath))
					{
						// Removing flash.dat records that the update finished, so the next
						// bootloader connect does not reload its path.
						File.Delete(flashDatPath);
					}
				}
				catch (System.TimeoutException texc)
				{
					MessageBox.Show("Device is not in bootloader mode.");
				}
				catch (Exception e)
				{
					Console.WriteLine("{0} Exception caught.", e);
				}
			}
			else
			{
				MessageBox.Show("Can't switch to application. Upload in progress");
			}
		}
		// Esc cancels a running upload through abortFlag.
		private void MainForm_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape && uploadFlag)
			{
				abortFlag = true;
			}
		}
		private void Button3_Click(object sender, EventArgs e)
		{
           	ChooseBinaryFile();
		}
		private int CheckBootloaderMode()
		{
			log("Search for devices in bootloader mode.");
			// The bootloader is probed at 115200 baud with one stop bit, unlike the two stop bits
			// used for Modbus.
			serialPort.BaudRate = 115200;
			serialPort.StopBits = StopBits.One;
			serialPort.Parity = Parity.None;
			serialPort.Write("e");
			serialPort.ReadTimeout = 2000;
			// Bytes other than the 'e' echo are discarded; an open port with nothing attached ends
			// in the timeout after 2 s.
			try
			{
				while (serialPort.ReadByte() != (byte)'e') ;
				log("Connection test succeeded! Device in bootloader mode.");
				return 1;
			}
			catch (System.TimeoutException texc)
			{
				log("No devices in bootloader mode detected.");
				return -1;
			}
		}
		/// <summary>
		/// Polls Modbus addresses 1 to 247 and returns the category of a single FSM1 or FPP1, 0 if
		/// no address answered with a nonzero category, or -1 as soon as a second device answers.
		/// Example: category 10002 at address 5 and nothing else gives 10002 and ModbusAddress 5.
		/// </summary>
		private int CheckModbusMode()
		{
			log("Search for devices in modbus mode.");
			int deviceCounter = 0;
			int deviceID = 0;
			int detectedCategory = 0;
			serialPort.BaudRate = Convert.ToInt32(comboBox2.Text);
			serialPort.Parity = Parity.None;
			serialPort.StopBits = StopBits.Two;
			// -1 means no timeout on the port; the Modbus transport's own 25 ms timeout with one
			// retry bounds each poll so the scan stays short.
			serialPort.ReadTimeout = -1;
			masterRTU = ModbusSerialMaster.CreateRtu(serialPort);
			masterRTU.Transport.WaitToRetryMilliseconds = 20;
            masterRTU.Transport.ReadTimeout = 25;
            masterRTU.Transport.Retries= 1;

			//Check if FSM1 or FPP1 available
			for (byte modbusAddress = 1; modbusAddress <= 247; modbusAddress++)
			{
                int categoryNumber;
				try
                {
                    // Register 43 is read as the category; the device ID read follows only if that
                    // first read succeeds.
                    categoryNumber = masterRTU.ReadHoldingRegisters(modbusAddress, 43, 1)[0];
                    deviceID = masterRTU.ReadHoldingRegisters(modbusAddress, Device.RegisterAddressDeviceID, 1)[0];
                }
				catch (System.TimeoutException e)
				{
					// Only timeouts count as no device; other exceptions from the read leave this
					// method.
					categoryNumber = 0;
				}
				if (categoryNumber != 0)
				{
                    switch (categoryNumber)
                    {
                        case 10002://FSM1					
                        case 10003:// FPP1
                            if (deviceCounter == 0)
                            {
                                detectedCategory = categoryNumber;
                                EvteRexDevice.ModbusAddress = modbusAddress;
                                EvteRexDevice.CategoryNumber = detectedCategory;
                                // Register values are unsigned, so only a 0 becomes -1.
                                EvteRexDevice.DeviceID = deviceID <= 0 ? -1 : deviceID;
                            }
                            deviceCounter++;
                            break;
                        default:
                            // A device of any other nonzero category still counts, so it blocks
                            // the scan from accepting a second device; alone it leaves
                            // detectedCategory at 0.
                            deviceCounter++;
                            break;
                    }
				}
				//break for loop scan if more than one device detected
				if (deviceCounter > 1)
				{
					detectedCategory = -1;
					break;
				}
			}
            if(deviceCounter == 1)
            {
                // Depends on the count only, so a single unknown device also enables the button.
                button2.Enabled = true;
            }

			return detectedCategory;
		}

		/// <summary>
		/// Writes one frame of 1 + 1 + 1 + dataSize + crcSize bytes, 1029 for a 1K block; the
		/// caller reads the ACK.
		/// </summary>
		void SendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] data, int dataSize, byte[] CRC, int crcSize)
		{
			

			//Start of Header first byte
			serialPort.Write(new byte[] { STX}, 0, 1);

			//Packet Number
			serialPort.Write(new byte[] { (byte)packetNumber }, 0, 1);

			//Inverse of Packet Number, second byte
			serialPort.Write(new byte[] { (byte)invertedPacketNumber }, 0, 1);

			//Data is either padded to 128 or 1024 bytes, third byte
			serialPort.Write(data, 0, dataSize);

			//16bit checksum, forth and fifth byte
			serialPort.Write(CRC, 0, crcSize);
		}

		private float DeviceGetFirmwareVersion()
		{
			float returnValue;
			try
			{
				// Two registers hold a 32-bit float, first register as the high word. Registers
				// 0x4000, 0x0000 give bytes 00 00 00 40, read by BitConverter on a little-endian
				// host as 2.0.
				ushort[] s = masterRTU.ReadHoldingRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressFirmwareVersion, 2);
				byte[] high = BitConverter.GetBytes(s[0]);
				byte[] low = BitConverter.GetBytes(s[1]);
				byte[] result = new byte[4];
				result[2] = high[0];
				result[3] = high[1];
				result[0] = low[0];
				result[1] = low[1];
				returnValue = BitConverter.ToSingle(result, 0);
			}
			catch
			{
				// -1 is what button1_Click tests for to close the port.
				returnValue = -1;
			}
			return returnValue;
		}
		/// <summary>
		/// Picks the highest version among .bin files named
		/// "FSM1_FPP1..._V_&lt;major&gt;_&lt;minor&gt;.bin", by major and then minor, so "2.10" is
		/// above "2.9"; the device's float version is compared with "2.10" parsed as 2.1. Any parse
		/// error drops to the catch and ends the search.
		/// </summary>
		private void SearchForFirmwareData()
		{
			string LocalFirmwareVersionString = "";
			float LocalFirmwareVersion = 0;
			Version HighestFirmwareVersion = new Version(0, 0);

			int index = 0;
			int last_V = 0;
			String dirName = Path.Combine(Application.StartupPath, "encryptedFiles");

			//Search for max Firmware version to update
			if (Directory.Exists(dirName))
			{
				string[] binaryFiles = Directory.GetFiles(dirName, "*.bin");
				try
				{

					for (int cnt = 0; cnt < binaryFiles.Length; cnt++)
					{
						// Files without the marker are ignored even if they end in .bin.
						if (binaryFiles[cnt].Contains("FSM1_FPP1"))
                        {
							LocalFirmwareVersionString = binaryFiles[cnt];
							last_V = binaryFiles[cnt].LastIndexOf("_V_");


							LocalFirmwareVersionString = LocalFirmwareVersionString.Remove(0, last_V + 3);
							LocalFirmwareVersionString = LocalFirmwareVersionString.Remove(LocalFirmwareVersionString.LastIndexOf(".bin"),
																			(LocalFirmwareVersionString.Length - LocalFirmwareVersionString.LastIndexOf(".bin")));

							LocalFirmwareVersionString = LocalFirmwareVersionString.Replace("_", ".");

							// Strict greater-than keeps the first file found when two carry the
							// same version.
							if (new Version(LocalFirmwareVersionString) > HighestFirmwareVersion)
							{
								HighestFirmwareVersion = new Version(LocalFirmwareVersionString);
								LocalFirmwareVersion = (Convert.ToSingle(LocalFirmwareVersionString, CultureInfo.InvariantCulture));
								index = cnt;
							}
						}
					}
					// Zero means no marker file was parsed, so binaryFilePath keeps whatever it
					// held before.
					if (LocalFirmwareVersion > 0)
					{
						//sets max Firmware file as filepath for upload
						binaryFilePath = binaryFiles[index];
						LocalFirmwareVersionString = HighestFirmwareVersion.ToString();
						if (LocalFirmwareVersion > EvteRexDevice.FirmwareVersion)
						{
							log("Found a newer firmware file. Version: " + LocalFirmwareVersionString);
					
						}
						else if (LocalFirmwareVersion == EvteRexDevice.FirmwareVersion)
						{
							log("Found a firmware file with the same version number. Version: " + LocalFirmwareVersionString);
						}
						else
						{
							log("Found an older firmware file. Version: " + LocalFirmwareVersionString);
						}

						// Cuts the directory by keeping the text from the last "FSM1_FPP1" on.
						log("Selected firmware file: " + binaryFilePath.Remove(0, binaryFilePath.LastIndexOf("FSM1_FPP1")) + "\r\n");
						log("Click \"start programming\" to execute the update or choose another firmware file to upload.\r\n");
						binaryFileChoosenFlag = true;
					}
				}
				catch
				{
					log("Have not found any firmware file.");
				}
			}
			else
			{
				log("No firmware directory found in " + dirName);
			}
		}


		/// <summary>
		/// Returns true at once for a device already in its bootloader. Otherwise it unlocks admin
		/// mode with the password register, clears the checksum-error and reset-counter registers,
		/// writes 1 to the bootloader flag only if all three read back 0, saves flash.dat, then
		/// pings the bootloader with 'e' at 115200 baud.
		/// </summary>
		private bool SetDeviceIntoBootloaderMode()
		{
			bool result = false;
			ushort[] setWarmstartCommand = new ushort[1];
			ushort[] checksumErrorflag, resetCounter;

			int filePosition = 0;
			string res = "";
			string[] lines = new string[4];

			// The Modbus transport's 50 ms timeouts and five retries govern these calls.
			serialPort.ReadTimeout = -1;
			serialPort.WriteTimeout = -1;
			serialPort.StopBits = StopBits.Two;
			serialPort.Parity = Parity.None;

			masterRTU.Transport.ReadTimeout = 50;
			masterRTU.Transport.WriteTimeout = 50;
			masterRTU.Transport.Retries = 5;
			masterRTU.Transport.WaitToRetryMilliseconds = 200;

			setWarmstartCommand[0] = (Device.SystemModePasswordAdmin);

			if (false == deviceInBootloaderMode)
            {
				try
				{
					masterRTU.WriteMultipleRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressSystemModePasswordInput, setWarmstartCommand);
                    // A timeout on the password write is swallowed; whether admin mode took effect
                    // is judged by the read below.
                    Thread.Sleep(1000);
                }
				catch (System.TimeoutException texc)
				{
					result = false;
				}
				try
				{
					// A read that succeeds is taken as admin mode; a timeout jumps to the outer
					// catch and returns false.
					ushort[] isAdminMode = masterRTU.ReadHoldingRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressBootloaderFlag, 1);
					log("Device systemmode switched into adminmode.");
					Thread.Sleep(1000);

					setWarmstartCommand[0] = 0;
					masterRTU.WriteMultipleRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressBootloaderChecksumError, setWarmstartCommand);

					Thread.Sleep(1000);
					masterRTU.WriteMultipleRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressBootloaderResetCounter, setWarmstartCommand);

					Thread.Sleep(1000);
					checksumErrorflag = masterRTU.ReadHoldingRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressBootloaderChecksumError, 1);
					Thread.Sleep(1000);
					resetCounter = masterRTU.ReadHoldingRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressBootloaderResetCounter, 1);
					Thread.Sleep(1000);
					// The flag register must read 0 along with the two cleared registers before
					// the flag is set.
					if (isAdminMode[0] == 0 && checksumErrorflag[0] == 0 && resetCounter[0] == 0)
					{
						log("Set device into bootloadermode.");

						setWarmstartCommand[0] = 1;
						try
						{
							masterRTU.WriteMultipleRegisters(EvteRexDevice.ModbusAddress, Device.RegisterAddressBootloaderFlag, setWarmstartCommand);
							if (File.Exists(flashDatPath))
							{
								File.Delete(flashDatPath);
							}

							res = binaryFilePath;
							filePosition = binaryFilePath.LastIndexOf("_V_");
							res = res.Remove(0, filePosition + 3);
							res = res.Remove(res.LastIndexOf(".bin"), (res.Length - res.LastIndexOf(".bin")));
							res = res.Replace("_", ",");

							// flash.dat line order: category, file path, old version, new version;
							// the connect path reads lines 0 and 1.
							lines[0] = EvteRexDevice.CategoryNumber.ToString();
							lines[1] = binaryFilePath;
							lines[2] = EvteRexDevice.FirmwareVersion.ToString();
							lines[3] = res;

							using (StreamWriter outputFile = new StreamWriter(flashDatPath))
							{
								foreach (string line in lines)
									outputFile.WriteLineAsync(line);
							}
						}
						catch (System.TimeoutException texc)
						{
						}
						// Gives the device time to restart into its bootloader before it is
						// pinged.
						Thread.Sleep(2000);
						try
						{
							serialPort.BaudRate = 115200;
	                        serialPort.StopBits = StopBits.One;
	                        serialPort.Parity = Parity.None;
							serialPort.ReadTimeout = 2000;
							try
							{
								serialPort.Write("e");
								while (serialPort.ReadByte() != (byte)('e')) ;
								log("Connection test succeeded! Device in bootloader mode.");
								// Only a received 'e' echo makes the method return true.
								result = true;
							}
							catch (System.TimeoutException texc)
							{
								log("No devices in bootloader mode detected.");
								result = false;
							}
						}
						catch (System.TimeoutException texc)
						{
							log("Can not receive messages from device in bootloader mode.");
						}
					}
					else
					{
						log("Reset bootloader flags failed.");
					}
				}
				catch (System.TimeoutException texc)
				{
					result = false;
				}
			}
			else
			{
				result = true;
			}
			return result;
		}
	}
}

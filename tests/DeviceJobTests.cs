using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CommunicationApp.Tests
{
	/// <summary>
	/// The jobs through MainForm as Program creates it, against the stand-in device on a
	/// pseudo-terminal; the runner needs stubs/modemlines.so preloaded and an X display.
	/// </summary>
	public sealed class DeviceJobTests : IDisposable
	{
		static readonly string programFolder = Application.StartupPath;
		static readonly string firmwareFolder = Path.Combine(programFolder, "encryptedFiles");
		static readonly string flashDat = Path.Combine(programFolder, "flash.dat");

		readonly string storedImage = Path.GetTempFileName();
		readonly List<string> messages = new List<string>();
		Process device;
		MainForm form;
		string fileToChoose;
		string port;

		public DeviceJobTests()
		{
			if (Directory.Exists(firmwareFolder))
			{
				Directory.Delete(firmwareFolder, true);
			}
			Directory.CreateDirectory(firmwareFolder);
			File.Delete(flashDat);
			File.Delete(storedImage);
		}

		public void Dispose()
		{
			form?.Dispose();
			device?.Kill();
			File.Delete(storedImage);
		}

		[Fact]
		public void ConnectFindsTheDeviceAndSelectsTheNewestFirmwareFile()
		{
			WriteFirmware("FSM1_FPP1_Test_V_1_5.bin", 100);
			WriteFirmware("FSM1_FPP1_Test_V_2_9.bin", 100);
			WriteFirmware("FSM1_FPP1_Test_V_2_10.bin", 100);
			Connect("--address", "7", "--id", "4711", "--version", "1.0");

			Assert.Contains("FSM1 detected.", Log);
			Assert.Contains("Device ID: 4711 Modbusaddress: 7 Firmware version: 1\n", Log);
			Assert.Contains("Selected firmware file: FSM1_FPP1_Test_V_2_10.bin", Log);
			Assert.True(Find<Button>("button2").Enabled);
		}

		[Fact]
		public void ConnectWithNoDeviceAnsweringClosesThePort()
		{
			// 248 lies beyond the scan's addresses, so nothing answers it.
			Connect("--address", "248");

			Assert.Equal(new[] { "No device in modbus mode detected." }, messages);
			Assert.False(Port.IsOpen);
		}

		[Fact]
		public void ConnectWithTwoDevicesRefusesBoth()
		{
			Connect("--address", "1", "--address", "2");

			Assert.Equal(new[] { "Too many devices in modbus mode detected. Make sure that only one device is connected." }, messages);
			Assert.False(Port.IsOpen);
		}

		[Fact]
		public void DisconnectClosesThePort()
		{
			Connect("--bootloader");
			Assert.Contains("Device in bootloader mode.", Log);

			Find<Button>("button1").PerformClick();

			Assert.False(Port.IsOpen);
			Assert.Equal("Connect", Find<Button>("button1").Text);
		}

		[Fact]
		public void StartProgrammingUploadsTheFirmwareFile()
		{
			string file = WriteFirmware("FSM1_FPP1_Test_V_2_1.bin", 20 * 1024);
			Connect();

			Find<Button>("button2").PerformClick();
			// A second click during the upload must leave it running.
			Find<Button>("button2").PerformClick();
			Assert.Contains("upload already in progress", Log);
			WaitForLog("Switched from bootloader to application...");

			Assert.Contains("upload finished", Log);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(storedImage));
			Assert.False(File.Exists(flashDat));
		}

		[Fact]
		public void StartProgrammingRefusesAChosenFileOfAnotherDevice()
		{
			fileToChoose = WriteFirmware("OTHER_Test_V_2_1.bin", 100);
			Connect();
			Find<Button>("button3").PerformClick();
			Assert.Contains("Upload file: " + fileToChoose, Log);

			Find<Button>("button2").PerformClick();
			WaitForLog("invalid file");

			Assert.False(File.Exists(storedImage));
		}

		[Fact]
		public void EscCancelsTheUploadAndTheDeviceKeepsItsFirmware()
		{
			WriteFirmware("FSM1_FPP1_Test_V_2_1.bin", 20 * 1024);
			Connect("--version", "1.0");

			Find<Button>("button2").PerformClick();
			WaitUntil(() => Find<ProgressBar>("progressBar1").Value > 1, "the upload");
			// With KeyPreview set, the form takes the key before its controls.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(Keys.Escape) });
			WaitForLog("Switched from bootloader to application...");

			Assert.Contains("upload canceled", Log);
			Find<Button>("button1").PerformClick();
			int reconnect = Log.Length;
			Find<Button>("button1").PerformClick();
			Assert.Contains("Firmware version: 1\n", Log.Substring(reconnect));
			Assert.False(File.Exists(storedImage));
		}

		[Fact]
		public void AnUpdateCutOffPartWayIsFinishedAfterARestart()
		{
			string file = WriteFirmware("FSM1_FPP1_Test_V_2_1.bin", 20 * 1024);
			Connect();
			Find<Button>("button2").PerformClick();
			WaitUntil(() => Find<ProgressBar>("progressBar1").Value > 1, "the upload");

			// The program is closed part-way: its port closes and its upload task ends.
			Task upload = (Task)typeof(MainForm).GetField("_sendTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			Port.Close();
			form.Dispose();
			WaitUntil(() => upload.IsCompleted, "the end of the upload task");
			while (device.StandardOutput.ReadLine() != "Receive cut off.") ;
			ConnectNewForm();
			Assert.Contains("Last firmware update failed.", Log);

			Find<Button>("button2").PerformClick();
			WaitForLog("Switched from bootloader to application...");

			Assert.Contains("upload finished", Log);
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(storedImage));
		}

		string Log
		{
			get { return Find<RichTextBox>("richTextBox1").Text; }
		}

		SerialPort Port
		{
			get { return (SerialPort)typeof(MainForm).GetField("serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
		}

		T Find<T>(string name) where T : Control
		{
			return (T)form.Controls.Find(name, false)[0];
		}

		string WriteFirmware(string name, int size)
		{
			byte[] image = new byte[size];
			new Random(size).NextBytes(image);
			string path = Path.Combine(firmwareFolder, name);
			File.WriteAllBytes(path, image);
			return path;
		}

		/// <summary>
		/// Starts the stand-in device with these options and a new MainForm, types the device's
		/// port and clicks "connect to device".
		/// </summary>
		void Connect(params string[] deviceOptions)
		{
			device = Process.Start(new ProcessStartInfo("mono", Path.Combine(programFolder, "DeviceStandIn.exe") + " --image " + storedImage + " " + string.Join(" ", deviceOptions))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			port = device.StandardOutput.ReadLine();
			ConnectNewForm();
		}

		/// <summary>
		/// Opens MainForm, types the device's port and clicks "connect to device". The form's
		/// dialogs are answered as a user would: a message box is read and closed, the file
		/// dialog gets fileToChoose and "Open".
		/// </summary>
		void ConnectNewForm()
		{
			form = new MainForm();
			form.Show();
			System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 200 };
			user.Tick += delegate
			{
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
				{
					if (dialog.GetType().Name == "MessageBoxForm")
					{
						// Mono's message box keeps its text in this field.
						messages.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
						dialog.Close();
					}
					else
					{
						dialog.Controls.OfType<ComboBox>().First(c => c.Text == "openFileDialog1").Text = fileToChoose;
						dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
					}
				}
			};
			form.Disposed += delegate { user.Dispose(); };
			user.Start();
			Find<ComboBox>("comboBox1").Text = port;
			Find<Button>("button1").PerformClick();
		}

		void WaitForLog(string text)
		{
			WaitUntil(() => Log.Contains(text), "\"" + text + "\"");
		}

		// Runs the form's messages, as Application.Run would, until the condition holds.
		void WaitUntil(Func<bool> condition, string what)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!condition())
			{
				if (clock.Elapsed.TotalSeconds > 120)
				{
					throw new TimeoutException("No " + what + " in time; the log:\n" + Log);
				}
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}
	}
}

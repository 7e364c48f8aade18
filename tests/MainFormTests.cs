using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunicationApp.Tests
{
	public class MainFormTests
	{
		[Fact]
		public void OpensWithTheBaudRatesAnd38400Selected()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				// Only direct children are searched, and indexing throws if no control has this
				// name.
				ComboBox baudRates = (ComboBox)form.Controls.Find("comboBox2", false)[0];
				Assert.Equal("RalviZaprogrammer", form.Text);
				Assert.Equal(new object[] { "9600", "19200", "38400", "115200" }, baudRates.Items.Cast<object>());
				Assert.Equal("38400", baudRates.Text);
			}
		}

		[Fact]
		public void YmodemCrcGivesTheCcittCheckValueHighByteFirst()
		{
			byte[] crc = new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksumBytes(Encoding.ASCII.GetBytes("123456789"));
			// 0x31C3 is the published check value for this zero-initialised CRC over "123456789",
			// with the high byte first.
			Assert.Equal(new byte[] { 0x31, 0xC3 }, crc);
		}
	}
}

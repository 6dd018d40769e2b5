/*
 * Checks that the form's options steer how the server opens: the port and address fields, the
 * host-address button, the message checkbox, and an unusable address on open and on close.
 * AssertServes is the shared check that a client gets ACKN for a good line.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace FelicaTest.Tests
{
	public class OptionTests
	{
		private static void AssertServes(int port, string host = "127.0.0.1")
		{
			using (Client c = new Client(port, host))
			{
				c.Send("5,777,2026/12/18 10:00:00");
				Assert.Equal("ACKN", c.ReadLine());
			}
		}

		[Fact]
		public void OpenListensOnThePortOfTheField()
		{
			// Binding port 0 lets the system pick a free port; releasing it lets the form listen
			// there instead of on the default.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using (Window w = new Window())
			{
				w.Get<NumericUpDown>("numericUpDownPort").Value = port;
				w.Click("buttonOpen");
				AssertServes(port);
			}
		}

		[Fact]
		public void OpenListensOnTheAddressLeftInTheField()
		{
			using (Window w = new Window())
			{
				// Moving focus off the field is the step that makes the form take the typed
				// address.
				w.TypeAddress("127.0.0.2");
				w.Click("buttonOpen");
				AssertServes(4321, "127.0.0.2");
			}
		}

		[Fact]
		public void GetIpPutsTheHostsAddressIntoTheField()
		{
			using (Window w = new Window())
			{
				TextBox box = w.Get<TextBox>("textBoxIp");
				box.Text = "";
				w.Click("buttonIp");
				Assert.Contains(box.Text, Dns.GetHostAddresses(Dns.GetHostName()).Select(a => a.ToString()));
			}
		}

		[Fact]
		public void UntickedMessagesLeaveTheDebugBoxEmpty()
		{
			using (Window w = new Window())
			{
				w.Get<CheckBox>("checkBoxMessage").Checked = false;
				w.Click("buttonOpen");
				AssertServes(4321);
				Assert.Equal("", w.Get<TextBox>("textBoxMessage").Text);
			}
		}

		[Fact]
		public void BadAddressIsRefusedAndAGoodOneAfterItTaken()
		{
			using (Window w = new Window())
			{
				w.TypeAddress("");
				w.Click("buttonOpen");
				Assert.Equal("サーバの開始に失敗しました.", w.Get<StatusBar>("statusBar").Text);
				Assert.False(w.Form.IsDisposed);

				w.TypeAddress("127.0.0.1");
				w.Click("buttonOpen");
				AssertServes(4321);
			}
		}

		[Fact]
		public void ClosingWithBadAddressWritesTheSettings()
		{
			using (Window w = new Window())
			{
				w.TypeAddress("");
				w.Form.Close();
				// The empty address is still written, as the first field of the file's second
				// line, ahead of the port.
				Assert.StartsWith(",4321,", File.ReadAllLines(Window.SettingFile)[1]);
			}
		}
	}
}

/*
 * Drives the server window end to end. Each test builds a Window, which deletes the settings file
 * and shows the form, then clicks buttonOpen. It then talks to the server over loopback through
 * Client objects, which send comma-separated lines and read replies while the form's messages are
 * pumped. The tests check the ACKN replies, the client list rows, and what DCON, dropped
 * connections and buttonClose do to them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace FelicaTest.Tests
{
	public class JobTests
	{
		/// <summary>
		/// Port the form listens on when there is no settings file, which every Window deletes
		/// first.
		/// </summary>
		private const int DefaultPort = 4321;
		/// <summary>
		/// A well-formed line: client id, card value and date, shown in list columns 1 to 3.
		/// </summary>
		private const string Line = "5,777,2026/12/18 10:00:00";

		[Fact]
		public void StartOpensOnOptionsTab()
		{
			using (Window w = new Window())
			{
				Assert.Equal(1, w.Get<TabControl>("tabControl").SelectedIndex);
				Assert.True(w.Get<Button>("buttonOpen").Enabled);
				Assert.False(w.Get<Button>("buttonClose").Enabled);
			}
		}

		[Fact]
		public void LineIsAnsweredAndShownOnOneRowPerConnection()
		{
			using (Window w = new Window())
			{
				w.Click("buttonOpen");
				using (Client c = new Client(DefaultPort))
				{
					c.Send(Line);
					Assert.Equal("ACKN", c.ReadLine());
					ListViewItem row = Assert.Single(w.Rows());
					// Column 0 holds the client's endpoint as the server sees it, so this socket's
					// local port identifies the row.
					Assert.Equal("127.0.0.1:" + c.LocalPort, row.SubItems[0].Text);
					Assert.Equal("5", row.SubItems[1].Text);
					Assert.Equal("777", row.SubItems[2].Text);
					// The expected text uses the same current-culture ToString, so the check holds
					// under any locale.
					Assert.Equal(DateTime.Parse("2026/12/18 10:00:00").ToString(), row.SubItems[3].Text);

					c.Send("6,888,2026/12/18 11:00:00");
					Assert.Equal("ACKN", c.ReadLine());
					Assert.Equal("888", Assert.Single(w.Rows()).SubItems[2].Text);
				}
			}
		}

		[Fact]
		public void UnderIdTwoConnectionsWithOneClientIdShareARow()
		{
			using (Window w = new Window())
			{
				w.Get<RadioButton>("radioButtonSortId").Checked = true;
				w.Click("buttonOpen");
				using (Client first = new Client(DefaultPort))
				using (Client second = new Client(DefaultPort))
				{
					first.Send(Line);
					Assert.Equal("ACKN", first.ReadLine());
					second.Send("5,888,2026/12/18 11:00:00");
					Assert.Equal("ACKN", second.ReadLine());
					ListViewItem row = Assert.Single(w.Rows());
					// The shared row takes the endpoint and value of the latest connection.
					Assert.Equal("127.0.0.1:" + second.LocalPort, row.SubItems[0].Text);
					Assert.Equal("888", row.SubItems[2].Text);
				}
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DconGraysOrRemovesTheRow(bool remove)
		{
			using (Window w = new Window())
			{
				// The radio button picks removal or gray coloring; the reply to DCON is not read,
				// so Until waits on the list instead.
				w.Get<RadioButton>(remove ? "radioButtonRemoveDel" : "radioButtonRemoveColor").Checked = true;
				w.Click("buttonOpen");
				using (Client c = new Client(DefaultPort))
				{
					c.Send(Line);
					Assert.Equal("ACKN", c.ReadLine());
					c.Send("DCON");
					if (remove)
						Window.Until(() => w.Rows().Length == 0);
					else
						Window.Until(() => w.Rows()[0].ForeColor == Color.Gray);
				}
			}
		}

		[Fact]
		public void ClosedConnectionGraysTheRow()
		{
			using (Window w = new Window())
			{
				w.Click("buttonOpen");
				Client c = new Client(DefaultPort);
				c.Send(Line);
				Assert.Equal("ACKN", c.ReadLine());
				// The client closes without sending DCON; with default settings the row is only
				// grayed.
				c.Dispose();
				Window.Until(() => w.Rows()[0].ForeColor == Color.Gray);
			}
		}

		[Fact]
		public void StopSendsDconToEveryClientAndFreesTheFields()
		{
			using (Window w = new Window())
			{
				w.Click("buttonOpen");
				Client[] clients = new Client[8];
				for (int i = 0; i < clients.Length; i++)
				{
					clients[i] = new Client(DefaultPort);
					clients[i].Send(Line);
					Assert.Equal("ACKN", clients[i].ReadLine());
				}
				// Stopping must reach all eight open connections before the listener goes away.
				w.Click("buttonClose");
				foreach (Client c in clients)
				{
					Assert.Equal("DCON", c.ReadLine());
					c.Dispose();
				}
				// Nothing listens on the port any more, so connecting fails.
				Assert.Throws<SocketException>(() => new Client(DefaultPort));
				Assert.True(w.Get<TextBox>("textBoxIp").Enabled);
				Assert.True(w.Get<Button>("buttonOpen").Enabled);
			}
		}

		[Fact]
		public void LinesWithBadFieldsAreLoggedWithoutRowOrAnswer()
		{
			using (Window w = new Window())
			{
				w.Click("buttonOpen");
				using (Client c = new Client(DefaultPort))
				{
					c.Send("5,777,not a date");
					c.Send("five,777,2026/12/18 10:00:00");
					c.Send("5,card,2026/12/18 10:00:00");
					c.Send(Line);
					c.Send("DCON");
					// ReadToEnd waits until the server closes after DCON, so the whole reply is
					// compared: only the good line got an ACKN.
					Assert.Equal("ACKN\n", c.ReadToEnd());
				}
				Assert.Equal("777", Assert.Single(w.Rows()).SubItems[2].Text);
				Assert.Contains("FormatException", w.Get<TextBox>("textBoxMessage").Text);
			}
		}

		[Fact]
		public void SettingsAreWrittenOnCloseAndReadOnStart()
		{
			Window first = new Window();
			first.Get<NumericUpDown>("numericUpDownPort").Value = 4567;
			first.Get<CheckBox>("checkBoxMessage").Checked = false;
			first.Get<RadioButton>("radioButtonSortId").Checked = true;
			first.Get<RadioButton>("radioButtonRemoveDel").Checked = true;
			// Closing writes the settings file; first is not disposed through Window, so that file
			// survives.
			first.Form.Close();
			// Passing true keeps the file, so the new form starts from the saved values.
			using (Window w = new Window(true))
			{
				Assert.Equal(4567, w.Get<NumericUpDown>("numericUpDownPort").Value);
				Assert.False(w.Get<CheckBox>("checkBoxMessage").Checked);
				Assert.True(w.Get<RadioButton>("radioButtonSortId").Checked);
				Assert.True(w.Get<RadioButton>("radioButtonRemoveDel").Checked);
			}
		}
	}
}

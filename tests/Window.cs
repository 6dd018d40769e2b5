using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FelicaTest.Tests
{
	/// <summary>
	/// The program's window, shown and driven through its controls as a person would.
	/// </summary>
	public class Window : IDisposable
	{
		public static readonly string SettingFile = Application.StartupPath + "\\setting.txt";
		public readonly MainForm Form;

		public Window(bool keepSettings = false)
		{
			if (!keepSettings)
				File.Delete(SettingFile);
			Form = new MainForm();
			Form.Show();
			Application.DoEvents();
		}

		public T Get<T>(string name) where T : Control
		{
			return (T)Form.Controls.Find(name, true)[0];
		}

		public ListView List { get { return Get<ListView>("listViewClient"); } }

		public ListViewItem[] Rows()
		{
			ListViewItem[] rows = new ListViewItem[List.Items.Count];
			List.Items.CopyTo(rows, 0);
			return rows;
		}

		public void Click(string name)
		{
			Get<Button>(name).PerformClick();
		}

		/// <summary>Types into the address field and moves the focus on, so that it is left.</summary>
		public void TypeAddress(string text)
		{
			TextBox box = Get<TextBox>("textBoxIp");
			box.Focus();
			box.Text = text;
			Get<NumericUpDown>("numericUpDownPort").Focus();
			Application.DoEvents();
		}

		/// <summary>Pumps the window's messages until done() holds, for five seconds at most.</summary>
		public static void Until(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public void Dispose()
		{
			if (!Form.IsDisposed)
				Form.Close();
			File.Delete(SettingFile);
		}
	}

	/// <summary>
	/// A card client on loopback, read while the window's messages are pumped.
	/// </summary>
	public class Client : IDisposable
	{
		public readonly TcpClient Tcp;
		private string received = "";

		public Client(int port, string host = "127.0.0.1")
		{
			Tcp = new TcpClient(host, port);
		}

		public int LocalPort { get { return ((System.Net.IPEndPoint)Tcp.Client.LocalEndPoint).Port; } }

		public void Send(string line)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
			Tcp.GetStream().Write(bytes, 0, bytes.Length);
		}

		public string ReadLine()
		{
			Window.Until(() => { Take(); return received.Contains("\n"); });
			int end = received.IndexOf('\n');
			string line = received.Substring(0, end);
			received = received.Substring(end + 1);
			return line;
		}

		/// <summary>What arrives until the server closes the connection.</summary>
		public string ReadToEnd()
		{
			Window.Until(() =>
			{
				bool closed = Tcp.Client.Poll(0, SelectMode.SelectRead) && Tcp.Available == 0;
				Take();
				return closed;
			});
			return received;
		}

		private void Take()
		{
			NetworkStream stream = Tcp.GetStream();
			while (stream.DataAvailable)
			{
				byte[] buffer = new byte[1024];
				received += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
			}
		}

		public void Dispose()
		{
			Tcp.Close();
		}
	}
}

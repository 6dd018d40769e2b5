/*
 * Runs a TCP server that accepts up to 16 clients, each on its own thread, and turns
 * delimiter-separated text records into list-view rows on the main form. StartServer opens the
 * listener and starts WaitClient on a thread. WaitClient gives each accepted socket an id, stores
 * the socket and a new Run thread in two tables under that id, and starts the thread. Run buffers
 * received text until the form's delimiter appears, acknowledges each record it accepts, and
 * removes its table entries when it ends. StopServer and Dispose stop the listener, send a
 * disconnect to connected clients and abort the worker threads.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FelicaTest
{
	// ソケット通信 //
	public class Server
	{
		/// <summary>
		/// The form supplies the delimiter pattern and the list view that received records are
		/// added to and removed from.
		/// </summary>
		private MainForm form;

		// コマンド //
		private const string CommandAck = "ACKN";			// 返答 //
		/// <summary>
		/// Every outgoing command is followed by the unescaped form delimiter, as built in
		/// SendNetMessage.
		/// </summary>
		private const string CommandDisconnect = "DCON";	// 切断 //
		private const string CommandNg = "NACK";			// 拒否 //

		private TcpListener tcpListener = null;		// Socketリスナ //
		/// <summary>
		/// Both tables are keyed by connection id and are changed under lock(this); threadHolder
		/// also holds the accept thread under id 0.
		/// </summary>
		private Hashtable socketHolder = new Hashtable();
		private Hashtable threadHolder = new Hashtable();

		// 接続番号 //
		private int connectId = 0;

		// 最大接続番号 //
		private const int ConnectIdMax = 16;
		// 最大接続数 //
		private const int ClientNumMax = 16;
		// 通信用バッファサイズ //
		private const int NetworkBuffSize = 1024;
		// Thread.Sleep time[ms] //
		private const int SocketSleepTime = 100;

		public IPAddress ipAddress = null;
		public int port = 0;
		public bool isOpen = false;

		public Server(MainForm form, IPAddress ip, int p)
		{
			this.form = form;
			ipAddress = ip;
			port = p;
		}

		/// <summary>
		/// 解放処理
		/// </summary>
		public void Dispose()
		{
			CloseAllThreads();
			StopServer();
		}

		/// <summary>
		/// 待ち受け
		/// </summary>
		public void WaitClient()
		{
			try
			{
				while (true)
				{
					// AcceptSocket blocks; stopping the listener makes it throw SocketException,
					// which ends the loop quietly and falls through to StopServer.
					Socket socket = tcpListener.AcceptSocket();

					// Ids cycle through 1 to 16, for example 16 is followed by 1, and an id still
					// in the table is skipped by the loop below.
					if (connectId < ConnectIdMax)
						Interlocked.Increment(ref connectId);	// 排他的にIDをインクリメント //
					else
						connectId = 1;

					// With 16 clients already held, the new socket is closed without any reply.
					if (socketHolder.Count < ClientNumMax)
					{
						// 連番がかぶらないようにチェック //
						while (socketHolder.Contains(connectId))
							Interlocked.Increment(ref connectId);

						//Socket list //
						Thread thread = new Thread(new ThreadStart(this.Run));
						lock (this)
						{
							socketHolder.Add(connectId, socket);
							threadHolder.Add(connectId, thread);
						}

						thread.Start();
						// Run reads its own id from connectId, so this pause gives the new thread
						// time to read it before the next accept changes the value.
						Thread.Sleep(SocketSleepTime);
					}
					else
						socket.Close();
				}
			}
			catch (System.Net.Sockets.SocketException) { }
			catch (System.Threading.ThreadAbortException) { }
			catch (Exception e)
			{
				Util.PrintMessage(e.ToString());
			}
			StopServer();
		}

		/// <summary>
		/// 送受信
		/// </summary>
		public void Run()
		{
			int id = connectId;

			// id > ソケット //
			Socket socket = (Socket)socketHolder[id];

			ClientItem clientItem = null;	// 接続した Client の Summary //
			string sStockData = "";			// Client 受信データのストック //
			int nRecvSize = 0;				// 受信データのサイズ //

			try
			{
				IPAddress rcIPAdress = ((IPEndPoint)socket.RemoteEndPoint).Address;
				int rcPort = ((IPEndPoint)socket.RemoteEndPoint).Port;

				// クライアントが接続してきた時に接続部分 //
				Util.PrintMessage("クライアント:{0}[IP:{1},Port:{2}]", id, rcIPAdress.ToString(), rcPort);

				while (true)
				{
					// このソケットがまだ有効であるか、切断されているかを確認 //
					if (!socket.Connected)
						break;

					// クライアントからの情報を受信して デコードする //
					byte[] receiveBytes = new byte[NetworkBuffSize];
					// Receive blocks, and a result of 0 means the peer closed the connection.
					nRecvSize = socket.Receive(receiveBytes, 0, receiveBytes.Length, SocketFlags.None);
					if (nRecvSize == 0)
						break;

					if (nRecvSize > 0)
					{
						// Trailing zero bytes are trimmed, and an all-zero buffer comes back null
						// and is skipped.
						receiveBytes = Util.ChopBytes(receiveBytes);
						if (receiveBytes == null)
							continue;
						// Each byte becomes one char, so the text is read as single-byte
						// characters.
						sStockData += Util.ConvertBytesToStr(receiveBytes, receiveBytes.Length);

						// The delimiter is a regular expression, and without a match the partial
						// text stays buffered for the next receive.
						Match m = Regex.Match(sStockData, this.form.Delimiter);
						if (!m.Success)
							continue;

						// With delimiter ";" and buffer "A,1;B,2;C", Split gives "A,1", "B,2" and
						// "C": the first two are complete records and "C" becomes the new buffer.
						// The last piece is handled as a record only when the buffer ends with the
						// delimiter.
						string[] sSeparator = Regex.Split(sStockData, this.form.Delimiter);

						for (int i = 0; i < sSeparator.Length; i++)
						{
							if (i < sSeparator.Length - 1)
							{
								// A record that starts with DCON closes the socket instead of
								// being parsed. Any other record is split on commas, and only an
								// item that reports ready is shown and acknowledged.
								if (!GetCommand(socket, sSeparator[i]))
								{
									ClientItem item = new ClientItem(rcIPAdress, rcPort, sSeparator[i], ",".ToCharArray());

									if (item.isReady)
									{
										// 受信処理 //
										clientItem = item;
										ListViewItem listItem = form.FormatListViewItem(clientItem);
										form.AddListViewItem(listItem);
										Util.PrintMessage(sSeparator[i]);


										// 受信完了を返信 //
										SendNetAck(socket);
									}
								}
							}
							else if (sStockData.EndsWith(form.Delimiter))
							{
								if (!GetCommand(socket, sSeparator[i]))
								{
									ClientItem item = new ClientItem(rcIPAdress, rcPort, sSeparator[i], ",".ToCharArray());

									if (item.isReady)
									{
										// 受信処理 //
										clientItem = item;
										ListViewItem listItem = form.FormatListViewItem(clientItem);
										form.AddListViewItem(listItem);
										Util.PrintMessage(sSeparator[i]);


										// 受信完了を返信 //
										SendNetAck(socket);
									}
								}

								// ストック用文字列を初期化 //
								sStockData = "";
							}
							else
							{
								// 解析できなかったデータを、次の受信に備え保存
								sStockData = sSeparator[i];
							}
						}
					}
					Thread.Sleep(SocketSleepTime);
				}
			}
			catch (System.Net.Sockets.SocketException) { }
			catch (System.Threading.ThreadAbortException) { }
			catch (Exception e)
			{
				Util.PrintMessage(e.ToString());
			}
			finally
			{
				try
				{
					// Only the row for the last accepted record is removed, found by formatting
					// that record again.
					if (clientItem != null)
						form.RemoveListViewItem(form.FormatListViewItem(clientItem));
					// After DCON the socket is already closed, so no disconnect is sent back.
					if ((socket != null) && (socket.Connected))
					{
						//Send Disconnect to the target Client//
						SendNetDisconnect(socket);
						socket.Close();
					}

					// Socket list //
					lock (this)
					{
						// Removing the entries frees the id for reuse and the slot for a new
						// client.
						socketHolder.Remove(id);
						threadHolder.Remove(id);
					}
				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Command からコマンド取得を 実施する
		/// </summary>
		/// <param name="s"></param>
		/// <param name="line"></param>
		/// <returns></returns>
		private bool GetCommand(Socket s, string line)
		{
			// This is a prefix match, so any record beginning with DCON counts as a disconnect.
			if (line.StartsWith(CommandDisconnect))
			{
				s.Close();
				Util.PrintMessage(CommandDisconnect);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Thread を開放
		/// </summary>
		internal void CloseAllThreads()
		{
			try
			{
				if (tcpListener != null)
				{
					// Stopping the listener first makes the blocked AcceptSocket throw, which ends
					// WaitClient.
					tcpListener.Stop();
					tcpListener = null;
				}

				// Closing a socket lets its worker remove its entries, so the tables are copied first //
				ArrayList sockets, threads;
				lock (this)
				{
					sockets = new ArrayList(socketHolder.Values);
					threads = new ArrayList(threadHolder.Values);
				}

				// close socket //
				foreach (Socket s in sockets)
				{
					if (s.Connected)
					{
						// Send Disconnect to the Client. //
						SendNetDisconnect(s);
						s.Close();
					}
				}

				// close thread //
				foreach (Thread t in threads)
				{
					if (t.IsAlive)
					{
						// The list includes the accept thread under id 0. In Run the abort is
						// caught, and its finally block still removes the table entries.
						t.Abort();
					}
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Client Cursor 移動
		/// </summary>
		/// <param name="dId"></param>
		/// <returns></returns>
		public bool SendNetSelectToAll(int dId)
		{
			foreach (Socket s in socketHolder.Values)
			{
			}
			return true;
		}


		/// <summary>
		/// ACK メッセージを送信する
		/// </summary>
		/// <param name="socket"></param>
		/// <returns></returns>
		private bool SendNetAck(Socket socket)
		{
			SendNetMessage(socket, CommandAck);

			return true;
		}

		/// <summary>
		/// NACK メッセージを送信する
		/// </summary>
		/// <param name="socket"></param>
		/// <returns></returns>
		private bool SendNetNg(Socket socket)
		{
			SendNetMessage(socket, CommandNg);

			return true;
		}

		/// <summary>
		/// Disconnectメッセージを送信する
		/// </summary>
		/// <param name="socket"></param>
		/// <returns></returns>
		private bool SendNetDisconnect(Socket socket)
		{
			SendNetMessage(socket, CommandDisconnect);

			return true;
		}

		/// <summary>
		/// メッセージを送信する処理
		/// </summary>
		/// <param name="socket"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		private bool SendNetMessage(Socket socket, string message)
		{
			byte[] buff = null;


			if (socket.Connected)
			{
				// The delimiter is unescaped so that a pattern written as \r\n is sent as the
				// actual characters, and trailing zero bytes are then trimmed.
				buff = Util.ConvertStrToBytes(message + Regex.Unescape(this.form.Delimiter));
				buff = Util.ChopBytes(buff);
				socket.Send(buff, 0, buff.Length, SocketFlags.None);
				Util.PrintMessage("クライアントに送信[{0}]", message);
				return true;
			}
			else
				return false;

		}

		/// <summary>
		/// サーバー起動
		/// </summary>
		/// <returns></returns>
		public bool StartServer()
		{
			try
			{
				if (tcpListener == null)
				{
					if (ipAddress != null)
					{
						tcpListener = new TcpListener(ipAddress, port);
						tcpListener.Start();
						Thread l = new Thread(new ThreadStart(this.WaitClient));
						// The accept thread is kept under id 0, and client ids start at 1, so the
						// two never collide.
						threadHolder.Add(0, l);	
						l.Start();
						isOpen = true;
					}
					else
					{
						Util.PrintMessage("IPアドレスが無効です．");
						return false;
					}
				}
				else
				{
					// 既にサーバーは起動しています //
					return false;
				}
			}
			catch (Exception e)
			{
				Util.PrintMessage(e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// サーバー停止
		/// </summary>
		internal void StopServer()
		{
			CloseAllThreads();
			try
			{
				// Resetting the counter makes the next start number clients from 1 again.
				connectId = 0;

				// close listener //
				if (tcpListener != null)
				{
					tcpListener.Stop();
					tcpListener = null;
				}

				// close thread pool //
				if (threadHolder != null)
					threadHolder.Clear();
			}
			catch (Exception e)
			{
				Util.PrintMessage(e.ToString());
			}
			isOpen = false;
		}
	}
}

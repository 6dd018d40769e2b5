/*
 * A Windows Forms window that configures, starts and stops a Server and lists the clients it
 * reports. The constructor first takes the list options from the radio buttons. It then builds the
 * Server from the IP box and port box, and loads setting.txt, which overwrites both the controls
 * and the server's address and port. While the server exists, edits to the IP and port controls
 * are pushed into it. The Open and Close buttons start and stop it, and swap which controls are
 * enabled. Other code reaches the UI through SetStatusBar, SetMessage, AddListViewItem and
 * RemoveListViewItem, and Dispose saves the settings and stops the server.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;

using Microsoft.Win32;


namespace FelicaTest
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Init means stopped, with the server settings editable and the options tab shown; Open
		/// means running, with those settings locked and the client tab shown.
		/// </summary>
		private enum Modes
		{
			Init = 0,
			Open = 1,
		}	// mode
		
		/// <summary>
		/// Chooses which list view column identifies a client: IpPort compares column 0 ("IP:Port")
		/// and Id compares column 1 ("Client"). The integer value is what SaveSettings writes.
		/// </summary>
		private enum ListViewSort
		{
			IpPort = 0,
			Id,
		}

		/// <summary>
		/// What RemoveListViewItem does with a matching row: Color turns its text gray, Del removes
		/// it.
		/// </summary>
		private enum ListViewRemove
		{
			Color = 0,
			Del,
		}

		private Modes mode = Modes.Init;
		private ListViewSort listViewSort;
		private ListViewRemove listViewRemove;
		
		private string settingFileName = Application.StartupPath + "\\setting.txt";
		/// <summary>
		/// Set by SetMessage and SetStatusBar, then read by the matching update methods on the UI
		/// thread.
		/// </summary>
		private string message = "";
		private string statusMessage = "";

		private bool messageEnabled = true;
		public bool MessageEnabled{ get { return messageEnabled; } }
		
		private string delimiter = "\n";
		public string Delimiter{ get { return delimiter; } }

		private bool initialized = false;
		public bool Initialized{ get { return initialized; } }
		
		/// <summary>
		/// Stays null if InitServer failed, so every handler that touches it checks for null first.
		/// </summary>
		private Server server = null;

		private System.Windows.Forms.GroupBox groupBoxSort;
		private System.Windows.Forms.RadioButton radioButtonSortId;
		private System.Windows.Forms.RadioButton radioButtonSortIp;
		private System.Windows.Forms.GroupBox groupBoxRemove;
		private System.Windows.Forms.RadioButton radioButtonRemoveDel;
		private System.Windows.Forms.RadioButton radioButtonRemoveColor;
		private System.Windows.Forms.CheckBox checkBoxMessage;
		private System.Windows.Forms.TextBox textBoxMessage;
		private System.Windows.Forms.Button buttonIp;
		private System.Windows.Forms.NumericUpDown numericUpDownPort;
		private System.Windows.Forms.Label labelPort;
		private System.Windows.Forms.Label labelIp;
		private System.Windows.Forms.TextBox textBoxIp;
		private System.Windows.Forms.GroupBox groupBoxServer;
		private System.Windows.Forms.GroupBox groupBoxDebug;
		private System.Windows.Forms.Button buttonOpen;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPageId;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.GroupBox groupBoxCommand;
		private System.Windows.Forms.TabPage tabPageOption;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.ColumnHeader columnHeaderIp;
		private System.Windows.Forms.ColumnHeader columnHeaderClient;
		private System.Windows.Forms.ColumnHeader columnHeaderFelica;
		private System.Windows.Forms.ColumnHeader columnHeaderDate;
		private System.Windows.Forms.ListView listViewClient;
		
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MainForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			Util.form = this;

			// The designer checks radioButtonSortIp and radioButtonRemoveColor, so the defaults
			// are IpPort and Color.
			if( radioButtonSortId.Checked == true )
			{
				listViewSort = ListViewSort.Id;
			}
			else
			{
				listViewSort = ListViewSort.IpPort;
			}

			if( radioButtonRemoveColor.Checked == true )
			{
				listViewRemove = ListViewRemove.Color;
			}
			else
			{
				listViewRemove = ListViewRemove.Del;
			}
			
			// InitServer must run before LoadSettings, because LoadSettings copies the loaded
			// address and port into the server only when it already exists.
			InitServer();
			LoadSettings();
			ChangeComponentState( Modes.Init );
			
			initialized = true;
		}

		/// <summary>
		/// 使用しているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Settings are saved before the server is stopped; SaveSettings writes nothing if the
			// server was never created.
			SaveSettings();
			StopServer();

			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。コードの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonOpen = new System.Windows.Forms.Button();
			this.buttonClose = new System.Windows.Forms.Button();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPageId = new System.Windows.Forms.TabPage();
			this.listViewClient = new System.Windows.Forms.ListView();
			this.columnHeaderIp = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderClient = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderFelica = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderDate = new System.Windows.Forms.ColumnHeader();
			this.tabPageOption = new System.Windows.Forms.TabPage();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.groupBoxCommand = new System.Windows.Forms.GroupBox();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.groupBoxSort = new System.Windows.Forms.GroupBox();
			this.radioButtonSortId = new System.Windows.Forms.RadioButton();
			this.radioButtonSortIp = new System.Windows.Forms.RadioButton();
			this.groupBoxRemove = new System.Windows.Forms.GroupBox();
			this.radioButtonRemoveDel = new System.Windows.Forms.RadioButton();
			this.radioButtonRemoveColor = new System.Windows.Forms.RadioButton();
			this.checkBoxMessage = new System.Windows.Forms.CheckBox();
			this.textBoxMessage = new System.Windows.Forms.TextBox();
			this.buttonIp = new System.Windows.Forms.Button();
			this.numericUpDownPort = new System.Windows.Forms.NumericUpDown();
			this.labelPort = new System.Windows.Forms.Label();
			this.labelIp = new System.Windows.Forms.Label();
			this.textBoxIp = new System.Windows.Forms.TextBox();
			this.groupBoxServer = new System.Windows.Forms.GroupBox();
			this.groupBoxDebug = new System.Windows.Forms.GroupBox();
			this.tabControl.SuspendLayout();
			this.tabPageId.SuspendLayout();
			this.tabPageOption.SuspendLayout();
			this.groupBoxCommand.SuspendLayout();
			this.groupBoxSort.SuspendLayout();
			this.groupBoxRemove.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).BeginInit();
			this.groupBoxServer.SuspendLayout();
			this.groupBoxDebug.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonOpen
			// 
			this.buttonOpen.Location = new System.Drawing.Point(8, 16);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.TabIndex = 1;
			this.buttonOpen.Text = "開始";
			this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
			// 
			// buttonClose
			// 
			this.buttonClose.Enabled = false;
			this.buttonClose.Location = new System.Drawing.Point(104, 16);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.TabIndex = 2;
			this.buttonClose.Text = "停止";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabPageId);
			this.tabControl.Controls.Add(this.tabPageOption);
			this.tabControl.Location = new System.Drawing.Point(0, 56);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(432, 280);
			this.tabControl.TabIndex = 8;
			// 
			// tabPageId
			// 
			this.tabPageId.Controls.Add(this.listViewClient);
			this.tabPageId.Location = new System.Drawing.Point(4, 21);
			this.tabPageId.Name = "tabPageId";
			this.tabPageId.Size = new System.Drawing.Size(424, 255);
			this.tabPageId.TabIndex = 1;
			this.tabPageId.Text = "クライアント状況";
			// 
			// listViewClient
			// 
			this.listViewClient.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnHeaderIp,
			this.columnHeaderClient,
			this.columnHeaderFelica,
			this.columnHeaderDate});
			this.listViewClient.GridLines = true;
			this.listViewClient.Location = new System.Drawing.Point(8, 16);
			this.listViewClient.Name = "listViewClient";
			this.listViewClient.Size = new System.Drawing.Size(392, 232);
			this.listViewClient.TabIndex = 21;
			this.listViewClient.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderIp
			// 
			this.columnHeaderIp.Text = "IP:Port";
			this.columnHeaderIp.Width = 100;
			// 
			// columnHeaderClient
			// 
			this.columnHeaderClient.Text = "Client";
			this.columnHeaderClient.Width = 46;
			// 
			// columnHeaderFelica
			// 
			this.columnHeaderFelica.Text = "Felica ID";
			this.columnHeaderFelica.Width = 120;
			// 
			// columnHeaderDate
			// 
			this.columnHeaderDate.Text = "Date";
			this.columnHeaderDate.Width = 120;
			// 
			// tabPageOption
			// 
			this.tabPageOption.Controls.Add(this.groupBoxDebug);
			this.tabPageOption.Controls.Add(this.groupBoxServer);
			this.tabPageOption.Controls.Add(this.groupBoxSort);
			this.tabPageOption.Controls.Add(this.groupBoxRemove);
			this.tabPageOption.Location = new System.Drawing.Point(4, 21);
			this.tabPageOption.Name = "tabPageOption";
			this.tabPageOption.Size = new System.Drawing.Size(424, 255);
			this.tabPageOption.TabIndex = 2;
			this.tabPageOption.Text = "オプション";
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 330);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(426, 22);
			this.statusBar.SizingGrip = false;
			this.statusBar.TabIndex = 14;
			// 
			// groupBoxCommand
			// 
			this.groupBoxCommand.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.buttonOpen,
			this.buttonClose});
			this.groupBoxCommand.Location = new System.Drawing.Point(8, 0);
			this.groupBoxCommand.Name = "groupBoxCommand";
			this.groupBoxCommand.Size = new System.Drawing.Size(192, 48);
			this.groupBoxCommand.TabIndex = 1;
			this.groupBoxCommand.TabStop = false;
			this.groupBoxCommand.Text = "コマンド";
			// 
			// splitter1
			// 
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(3, 330);
			this.splitter1.TabIndex = 15;
			this.splitter1.TabStop = false;
			// 
			// groupBoxSort
			// 
			this.groupBoxSort.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.radioButtonSortId,
			this.radioButtonSortIp});
			this.groupBoxSort.Location = new System.Drawing.Point(8, 72);
			this.groupBoxSort.Name = "groupBoxSort";
			this.groupBoxSort.Size = new System.Drawing.Size(184, 40);
			this.groupBoxSort.TabIndex = 6;
			this.groupBoxSort.TabStop = false;
			this.groupBoxSort.Text = "クライアントの判別";
			// 
			// radioButtonSortId
			// 
			this.radioButtonSortId.Location = new System.Drawing.Point(104, 16);
			this.radioButtonSortId.Name = "radioButtonSortId";
			this.radioButtonSortId.Size = new System.Drawing.Size(72, 16);
			this.radioButtonSortId.TabIndex = 5;
			this.radioButtonSortId.Text = "IDで判別";
			// 
			// radioButtonSortIp
			// 
			this.radioButtonSortIp.Checked = true;
			this.radioButtonSortIp.Location = new System.Drawing.Point(8, 16);
			this.radioButtonSortIp.Name = "radioButtonSortIp";
			this.radioButtonSortIp.Size = new System.Drawing.Size(104, 16);
			this.radioButtonSortIp.TabIndex = 4;
			this.radioButtonSortIp.TabStop = true;
			this.radioButtonSortIp.Text = "IP:Portで判別";
			this.radioButtonSortIp.CheckedChanged += new System.EventHandler(this.radioButtonSortIp_CheckedChanged);
			// 
			// groupBoxRemove
			// 
			this.groupBoxRemove.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.radioButtonRemoveDel,
			this.radioButtonRemoveColor});
			this.groupBoxRemove.Location = new System.Drawing.Point(200, 72);
			this.groupBoxRemove.Name = "groupBoxRemove";
			this.groupBoxRemove.Size = new System.Drawing.Size(208, 40);
			this.groupBoxRemove.TabIndex = 7;
			this.groupBoxRemove.TabStop = false;
			this.groupBoxRemove.Text = "切断されたクライアントの表示";
			// 
			// radioButtonRemoveDel
			// 
			this.radioButtonRemoveDel.Location = new System.Drawing.Point(96, 16);
			this.radioButtonRemoveDel.Name = "radioButtonRemoveDel";
			this.radioButtonRemoveDel.Size = new System.Drawing.Size(96, 16);
			this.radioButtonRemoveDel.TabIndex = 5;
			this.radioButtonRemoveDel.Text = "リストから削除";
			// 
			// radioButtonRemoveColor
			// 
			this.radioButtonRemoveColor.Checked = true;
			this.radioButtonRemoveColor.Location = new System.Drawing.Point(8, 16);
			this.radioButtonRemoveColor.Name = "radioButtonRemoveColor";
			this.radioButtonRemoveColor.Size = new System.Drawing.Size(88, 16);
			this.radioButtonRemoveColor.TabIndex = 4;
			this.radioButtonRemoveColor.TabStop = true;
			this.radioButtonRemoveColor.Text = "灰色で表示";
			this.radioButtonRemoveColor.CheckedChanged += new System.EventHandler(this.radioButtonRemoveColor_CheckedChanged);
			// 
			// checkBoxMessage
			// 
			this.checkBoxMessage.Checked = true;
			this.checkBoxMessage.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxMessage.Location = new System.Drawing.Point(8, 16);
			this.checkBoxMessage.Name = "checkBoxMessage";
			this.checkBoxMessage.Size = new System.Drawing.Size(136, 16);
			this.checkBoxMessage.TabIndex = 5;
			this.checkBoxMessage.Text = "メッセージを表示する";
			this.checkBoxMessage.CheckedChanged += new System.EventHandler(this.checkBoxMessage_CheckedChanged);
			// 
			// textBoxMessage
			// 
			this.textBoxMessage.Location = new System.Drawing.Point(24, 32);
			this.textBoxMessage.Multiline = true;
			this.textBoxMessage.Name = "textBoxMessage";
			this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxMessage.Size = new System.Drawing.Size(368, 88);
			this.textBoxMessage.TabIndex = 4;
			this.textBoxMessage.Text = "";
			// 
			// buttonIp
			// 
			this.buttonIp.Location = new System.Drawing.Point(152, 24);
			this.buttonIp.Name = "buttonIp";
			this.buttonIp.Size = new System.Drawing.Size(64, 23);
			this.buttonIp.TabIndex = 27;
			this.buttonIp.Text = "IPを取得";
			this.buttonIp.Click += new System.EventHandler(this.buttonIp_Click);
			// 
			// numericUpDownPort
			// 
			this.numericUpDownPort.Location = new System.Drawing.Point(296, 24);
			this.numericUpDownPort.Maximum = new System.Decimal(new int[] {
			100000,
			0,
			0,
			0});
			this.numericUpDownPort.Name = "numericUpDownPort";
			this.numericUpDownPort.Size = new System.Drawing.Size(56, 19);
			this.numericUpDownPort.TabIndex = 26;
			this.numericUpDownPort.Value = new System.Decimal(new int[] {
			4321,
			0,
			0,
			0});
			this.numericUpDownPort.ValueChanged += new System.EventHandler(this.numericUpDownPort_ValueChanged);
			this.numericUpDownPort.Leave += new System.EventHandler(this.numericUpDownPort_Leave);
			// 
			// labelPort
			// 
			this.labelPort.Location = new System.Drawing.Point(248, 24);
			this.labelPort.Name = "labelPort";
			this.labelPort.Size = new System.Drawing.Size(40, 16);
			this.labelPort.TabIndex = 25;
			this.labelPort.Text = "ポート:";
			// 
			// labelIp
			// 
			this.labelIp.Location = new System.Drawing.Point(8, 24);
			this.labelIp.Name = "labelIp";
			this.labelIp.Size = new System.Drawing.Size(32, 16);
			this.labelIp.TabIndex = 24;
			this.labelIp.Text = "IP:";
			// 
			// textBoxIp
			// 
			this.textBoxIp.Location = new System.Drawing.Point(48, 24);
			this.textBoxIp.Name = "textBoxIp";
			this.textBoxIp.Size = new System.Drawing.Size(88, 19);
			this.textBoxIp.TabIndex = 23;
			this.textBoxIp.Text = "127.0.0.1";
			this.textBoxIp.Leave += new System.EventHandler(this.textBoxIp_Leave);
			// 
			// groupBoxServer
			// 
			this.groupBoxServer.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.buttonIp,
			this.numericUpDownPort,
			this.labelPort,
			this.labelIp,
			this.textBoxIp});
			this.groupBoxServer.Location = new System.Drawing.Point(8, 8);
			this.groupBoxServer.Name = "groupBoxServer";
			this.groupBoxServer.Size = new System.Drawing.Size(400, 56);
			this.groupBoxServer.TabIndex = 28;
			this.groupBoxServer.TabStop = false;
			this.groupBoxServer.Text = "サーバ設定";
			// 
			// groupBoxDebug
			// 
			this.groupBoxDebug.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.textBoxMessage,
			this.checkBoxMessage});
			this.groupBoxDebug.Location = new System.Drawing.Point(8, 120);
			this.groupBoxDebug.Name = "groupBoxDebug";
			this.groupBoxDebug.Size = new System.Drawing.Size(400, 128);
			this.groupBoxDebug.TabIndex = 29;
			this.groupBoxDebug.TabStop = false;
			this.groupBoxDebug.Text = "デバッグ";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(426, 352);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
			this.splitter1,
			this.groupBoxCommand,
			this.statusBar,
			this.tabControl});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "FelicaSimpleServer";
			this.tabControl.ResumeLayout(false);
			this.tabPageId.ResumeLayout(false);
			this.tabPageOption.ResumeLayout(false);
			this.groupBoxCommand.ResumeLayout(false);
			this.groupBoxSort.ResumeLayout(false);
			this.groupBoxRemove.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).EndInit();
			this.groupBoxServer.ResumeLayout(false);
			this.groupBoxDebug.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Records the mode and applies it to the controls; tab index 1 is the options page and
		/// index 0 is the client list.
		/// </summary>
		private void ChangeComponentState( Modes m )
		{
			mode = m;
			
			switch( mode )
			{
				case Modes.Init:
					buttonClose.Enabled = false;
					buttonOpen.Enabled = true;
					
					textBoxIp.Enabled = true;
					numericUpDownPort.Enabled = true;
					buttonIp.Enabled = true;
					
					tabControl.SelectedIndex = 1;
					break;
					
				case Modes.Open:
					buttonClose.Enabled = true;
					buttonOpen.Enabled = false;
					
					textBoxIp.Enabled = false;
					numericUpDownPort.Enabled = false;
					buttonIp.Enabled = false;
					
					tabControl.SelectedIndex = 0;
					break;
			}	//	end of switch( mode )
		}

		private void buttonOpen_Click(object sender, System.EventArgs e)
		{
			// The UI switches to Open only when the server actually started, so a failed start
			// leaves the settings editable.
			if( StartServer() == true )
			{
				ChangeComponentState( Modes.Open );
			}
		}

		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			StopServer();
			ChangeComponentState( Modes.Init );
		}

		/// <summary>
		/// Parses the typed address into the server and prints it only when it differs from the
		/// previous one. If parsing throws, the server's address becomes null and the exception
		/// text is printed.
		/// </summary>
		private void textBoxIp_Leave(object sender, System.EventArgs e)
		{
			try
			{
				if( server == null )
				{
					return;
				}
				
				// String.Format turns a null address into an empty string, so the first valid
				// address after a null one is always reported.
				string temp = String.Format( "{0}", server.ipAddress );
				server.ipAddress = IPAddress.Parse( textBoxIp.Text );

				if( server.ipAddress.ToString() != temp )
				{
					Util.PrintMessage( true, "IP: {0}", server.ipAddress.ToString() );
				}
			}
			catch( Exception exp )
			{
				server.ipAddress = null;
				Util.PrintMessage( true, exp.ToString() );
			}
		}

		/// <summary>
		/// Uses the control's Text while ValueChanged uses Value; because each prints only on a
		/// real change, one edit is reported once.
		/// </summary>
		private void numericUpDownPort_Leave(object sender, System.EventArgs e)
		{
			if( server == null )
			{
				return;
			}
			
			int temp = server.port;
			server.port = int.Parse( numericUpDownPort.Text );
			
			if( server.port != temp )
			{
				Util.PrintMessage( true, "Port: {0}", server.port );
			}
		}

		private void numericUpDownPort_ValueChanged(object sender, System.EventArgs e)
		{
			if( server == null )
			{
				return;
			}
			
			int temp = server.port;
			server.port = (int)numericUpDownPort.Value;
			
			if( server.port != temp )
			{
				Util.PrintMessage( true, "Port: {0}", server.port );
			}
		}

		private void checkBoxMessage_CheckedChanged(object sender, System.EventArgs e)
		{
			messageEnabled = checkBoxMessage.Checked;
		}

		private void radioButtonSortIp_CheckedChanged(object sender, System.EventArgs e)
		{
			if( radioButtonSortIp.Checked == true )
			{
				listViewSort = ListViewSort.IpPort;
			}
			else
			{
				listViewSort = ListViewSort.Id;
			}
		}

		private void radioButtonRemoveColor_CheckedChanged(object sender, System.EventArgs e)
		{
			if( radioButtonRemoveColor.Checked == true )
			{
				listViewRemove = ListViewRemove.Color;
			}
			else
			{
				listViewRemove = ListViewRemove.Del;
			}
		}

		private void buttonIp_Click(object sender, System.EventArgs e)
		{
			IPAddress ipAddress = GetCurrentIpAddress();
			textBoxIp.Text = ipAddress.ToString();
			if( server == null )
			{
				return;
			}
			server.ipAddress = ipAddress;
		}

		/// <summary>
		/// Invoke runs StatusBarMessageUpdate on the UI thread and waits for it, so this can be
		/// called from any thread.
		/// </summary>
		public void SetStatusBar( string message )
		{
			statusMessage = message;
			statusBar.Invoke( new EventHandler( StatusBarMessageUpdate ) );
		}
		
		public void SetMessage( string message )
		{
			this.message = message;
			textBoxMessage.Invoke( new EventHandler( TextBoxMessageUpdate ) );
		}
		
		private void StatusBarMessageUpdate( object sender, EventArgs e )
		{
			lock( this )
			{
				statusBar.Text = statusMessage;
			}

			statusBar.Update();
		}
		
		private void TextBoxMessageUpdate( object sender, EventArgs e )
		{
			lock( this )
			{
				// Prepends, so the newest message is at the top of the box.
				textBoxMessage.Text = message + "\r\n" + textBoxMessage.Text;
			}

			textBoxMessage.Update();
		}
		
		private void SaveSettings()
		{
			StreamWriter sw = null;
			
			if( server == null )
			{
				return;
			}
			
			try
			{
				sw = new StreamWriter( settingFileName, false );
				sw.WriteLine( "#Setting: ServerIP, ServerPort, MessageEnabled, ListViewSort, ListViewRemove" );
				sw.WriteLine( string.Format( "{0},{1},{2},{3},{4}", server.ipAddress, server.port, messageEnabled, (int)listViewSort, (int)listViewRemove ) );
			}
			catch( IOException exp )
			{
				Util.PrintMessage( exp.ToString() );
			}
			finally
			{
				if( sw != null )
				{
					sw.Close();
					sw = null;
				}
			}
		}

		/// <summary>
		/// Skips lines starting with "#" and lines with fewer than five comma-separated fields,
		/// applies the first line that qualifies, then stops.
		/// </summary>
		private void LoadSettings()
		{
			StreamReader sr = null;
			
			try
			{
				if( File.Exists( settingFileName ) == false )
				{
					return;
				}
				
				sr = new StreamReader( settingFileName );
				
				string data;
				string[] dataArray;
				while(true)
				{
					data = sr.ReadLine();

					if(data == null)
					{
						break;
					}
					if( data.StartsWith( "#" ) == true )
					{
						continue;
					}

					dataArray = data.Split( ",".ToCharArray() );

					if( dataArray.Length < 5 )
					{
						continue;
					}

					textBoxIp.Text = dataArray[0];
					// Setting Value raises numericUpDownPort_ValueChanged, which already copies
					// the port into the server.
					numericUpDownPort.Value = int.Parse( dataArray[1] );
					messageEnabled = bool.Parse( dataArray[2] );
					listViewSort = (ListViewSort)int.Parse( dataArray[3] );
					listViewRemove = (ListViewRemove)int.Parse( dataArray[4] );

					if( server != null )
					{
						try
						{
							server.ipAddress = IPAddress.Parse( textBoxIp.Text );
						}
						catch( Exception exp )
						{
							Util.PrintMessage( true, exp.Message );
						}
						server.port = (int)numericUpDownPort.Value;
					}

					// Setting Checked raises the CheckedChanged handlers, which recompute
					// listViewSort and listViewRemove from the buttons, keeping the enums and the
					// buttons in agreement.
					checkBoxMessage.Checked = messageEnabled;

					if( listViewSort == ListViewSort.Id )
					{
						radioButtonSortId.Checked = true;
					}
					else
					{
						radioButtonSortIp.Checked = true;
					}

					if( listViewRemove == ListViewRemove.Color )
					{
						radioButtonRemoveColor.Checked = true;
					}
					else
					{
						radioButtonRemoveDel.Checked = true;
					}
					
					break;
				}	//	end of while(true)
			}
			catch( IOException exp )
			{
				Util.PrintMessage( exp.ToString() );
			}
			finally
			{
				if( sr != null )
				{
					sr.Close();
					sr = null;
				}
			}
		}
		
		/// <summary>
		/// Returns true only when the Server was built from the current IP text and port value; any
		/// exception is printed and leaves server null.
		/// </summary>
		private bool InitServer()
		{
			IPAddress addr = null;
			int port = 0;

			try
			{
				string hostName = Dns.GetHostName();
				// The lookup result is discarded; it only makes a DNS failure throw here, before
				// the Server is created.
				Dns.GetHostByName( hostName );

				addr = IPAddress.Parse( textBoxIp.Text );
				port = (int)numericUpDownPort.Value;
				server = new Server( this, addr, port );
				
				return true;
			}
			catch( Exception exp )
			{
				Util.PrintMessage( exp.ToString() );
			}
			
			return false;
		}
		
		//	Start the server
		public bool StartServer()
		{
			if( server == null )
			{
				return false;
			}
			
			// Success and failure both print the address and port, on two lines.
			if( server.StartServer() == true )
			{
				Util.PrintMessage( true, "サーバを開始しました." );
				Util.PrintMessage( "IP:{0}, Port:{1}", server.ipAddress.ToString(), server.port );
				return true;
			}
			else
			{
				Util.PrintMessage( true, "サーバの開始に失敗しました." );
				Util.PrintMessage( false, "IP:{0}, Port:{1}", server.ipAddress, server.port );
				return false;
			}
		}
		
		//	Stop the server
		public bool StopServer()
		{
			if( server == null )
			{
				return false;
			}
			
			server.StopServer();
			
			Util.PrintMessage( true, "サーバを停止しました." );
			return true;
		}
		
		/// <summary>
		/// Returns the first address the local host name resolves to, or null when the address list
		/// is empty.
		/// </summary>
		private IPAddress GetCurrentIpAddress()
		{
			IPAddress ipAddress = null;

			string hostname = Dns.GetHostName();
				
			IPHostEntry ipEntry = Dns.GetHostByName( hostname );
			
			if( ipEntry.AddressList.Length > 0 )
			{
				ipAddress = ipEntry.AddressList[0];
			}
			
			return ipAddress;
		}
		

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}
		
		public ListViewItem FormatListViewItem( ClientItem ci )
		{
			string[] itemArray =
			{
				ci.ip.ToString()+":"+ci.port.ToString(),
				ci.clientId.ToString(),
				ci.felicaId.ToString(),
				ci.date.ToString()
			};
		
			return new ListViewItem( itemArray );
		}
		
		/// <summary>
		/// Compares only the key column chosen by listViewSort, and acts on the first matching row.
		/// </summary>
		public void RemoveListViewItem( ListViewItem item )
		{
			int num = 0;
			if( listViewSort == ListViewSort.Id )
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			
			foreach( ListViewItem tmp in listViewClient.Items )
			{
				if( tmp.SubItems[num].Text == item.SubItems[num].Text )
				{
					if( listViewRemove == ListViewRemove.Del )
					{
						listViewClient.Items.Remove( tmp );
					}
					else
					{
						tmp.ForeColor = Color.Gray;
					}
					// Leaving the loop right after a removal keeps the foreach from advancing over
					// a changed collection.
					break;
				}
			}
		}
		
		/// <summary>
		/// When a row with the same key exists, it is updated in place instead of adding a
		/// duplicate. Every cell is overwritten and the text is set back to black, which undoes the
		/// gray left by RemoveListViewItem. Otherwise the item is appended.
		/// </summary>
		public void AddListViewItem( ListViewItem item )
		{
			bool sameItemExists = false;
			
			int num = 0;
			if( listViewSort == ListViewSort.Id )
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			
			foreach( ListViewItem tmp in listViewClient.Items )
			{
				if( tmp.SubItems[num].Text == item.SubItems[num].Text )
				{
					sameItemExists = true;
					
					// Walks the existing row's cell count, so the new item needs at least as many
					// cells; rows built by FormatListViewItem have four.
					for( int i = 0 ; i < tmp.SubItems.Count ; i ++ )
					{
						tmp.SubItems[i].Text = item.SubItems[i].Text;
					}
					
					tmp.ForeColor = Color.Black;
					break;
				}
			}
			
			if( sameItemExists == false )
			{
				listViewClient.Items.Add( item );
			}
		}
	}
}

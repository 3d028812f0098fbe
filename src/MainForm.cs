/*
 * Runs a setup client that drives a printer's menu over a serial port (cable or Bluetooth) or a
 * TCP socket. connect picks the transport, sends ESCAPE_SEQUENCE and needs the byte 6 back before
 * it either requests a test page or loads the menu. Every later exchange is a short "<...\n"
 * command sent by send_bytes, followed by parse_response, which reads control bytes and
 * "<id:text\n" entries into listLinked, id_list and text_list. comm_method selects the transport
 * for every read and write. gui_state decides which buttons and keys act and whether a read
 * failure disconnects at once. Connection settings are kept in cfg.txt by line position.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;


namespace Mobile_Setup
{
	public class MainForm : System.Windows.Forms.Form
	{
		// generic COM objects
		System.IO.Ports.SerialPort serialPort;

		/// <summary>
		/// Sent before the handshake in connect and again before the menu request in
		/// show_listLinked.
		/// </summary>
		static readonly byte[] ESCAPE_SEQUENCE = {27, 27, 0x0C};
		static readonly byte[] HEARTBEAT = {0x3C, 0x06, 0x0A};

		// generic GUI objects
		public State gui_state;
		/// <summary>
		/// Each row index matches the same index in id_list and text_list, which parse_response
		/// fills together.
		/// </summary>
		System.Windows.Forms.ListBox listLinked;
		System.Windows.Forms.TextBox textBox;
		/// <summary>
		/// 'S' covers both cable and Bluetooth, because both use serialPort, and 'T' uses
		/// TCP_socket and TCP_stream; send_bytes, get_next_byte, get_next_line and disconnect all
		/// branch on this value.
		/// </summary>
		public char comm_method = 'S';	// comms mode (SoftwareMethod) initially set at Serial mode
		/// <summary>
		/// Row that the next parsed entry fills; as a byte it must stay below 32, the size of
		/// id_list and text_list.
		/// </summary>
		public byte list_ctr;			// general index counter
		public byte char_ctr;			// character index counter when storing text
		/// <summary>
		/// Shared by parse_response, which pads each entry to 40 chars, and by get_next_line on
		/// TCP.
		/// </summary>
		public char [] text_buffer = new char[40];		// buffer to temporarily holds line text
		public char [] value_buffer = new char[16];		// buffer to hold current value
		/// <summary>
		/// Captured when the printer asks for text, so the reply goes to that row even though the
		/// selection could change later.
		/// </summary>
		public int current_index = 0;			// index of location being edited

		/// <summary>
		/// Replaced by a new socket on each TCP connect; the constructor's socket exists so that
		/// Close and Connected work before any connection.
		/// </summary>
		public System.Net.Sockets.Socket	TCP_socket;
		private System.Net.IPEndPoint 		TCP_endpoint;
		public System.Net.Sockets.NetworkStream TCP_stream;

		public string [] id_list = new string[32];		// list of ids for linked entries
		public string [] text_list = new string[32];		// list of text for linked entries
		/// <summary>
		/// Cleared while parse_response waits for a reply; increment_value and decrement_value send
		/// nothing while it is false.
		/// </summary>
		public bool printer_ready = true;

		// state flags
		private bool noError;
		/// <summary>
		/// Set by control byte 0x0B, so the next entry replaces one row and ends the parse without
		/// waiting for 0x03.
		/// </summary>
		private bool line_update_mode;
		/// <summary>
		/// While set, the Up and Down keys step the selected value instead of moving the list
		/// selection.
		/// </summary>
		private bool jog_dial_mode;
		/// <summary>
		/// Loop flag of parse_response; disconnect also sets it so that a running parse stops.
		/// </summary>
		private bool end_of_text;

		// file transfer
		private string filename;
		/// <summary>
		/// Byte count that the printer announces before it sends a settings file.
		/// </summary>
		private uint filesize;

		// saved connection settings
		private string SerialHeader;
		private string BTHeader;
		private string WIFIHeader;
		private string SerialCom;
		private string BTCom;
		private string SerialBaud;
		private string BTBaud;
		private string SerialDataBit;
		private string BTDataBit;
		private string SerialStopBit;
		private string BTStopBit;
		private string SerialParity;
		private string BTParity;
		private string WIFIIPAddr;
		private string WIFIPort;
		/// <summary>
		/// Takes the empty separator lines of cfg.txt, which are read and discarded.
		/// </summary>
		private string Blank;

		// user interface objects
		private System.Windows.Forms.Panel panelConnect;
		private System.Windows.Forms.Button btnHelpOptions;
		private System.Windows.Forms.Button btnWiFi;
		private System.Windows.Forms.Button btnBluetooth;
		private System.Windows.Forms.Button btnCable;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button btnSelect;
		private System.Windows.Forms.Button btnLeft;
		private System.Windows.Forms.Button btnRight;
		private System.Windows.Forms.Button btnHome;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.Button btnCableTestPage;
		private System.Windows.Forms.Button btnBluetoothTestPage;
		private System.Windows.Forms.Button btnWiFiTestPage;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// InitializeComponent must run first because every later step uses its controls, and the
		/// settings are loaded here so the fields hold values before the first connect.
		/// </summary>
		public MainForm()
		{
			InitializeComponent();

			gui_state = State.CONNECT;
			listLinked.Enabled = true;

			Load_MobileSetupSettings();
			disable_jog_dial_mode();
			TCP_socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			show_panelConnect();
		}

		// Clean up any resources being used.
		// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			// serialPort was created with this.components, so disposing the container also
			// disposes the port.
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
		/// listLinked and the navigation buttons sit outside panelConnect; the docked panel, once
		/// brought to the front, covers them until show_listLinked hides it.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.serialPort = new System.IO.Ports.SerialPort(this.components);
			this.listLinked = new System.Windows.Forms.ListBox();
			this.textBox = new System.Windows.Forms.TextBox();
			this.btnSelect = new System.Windows.Forms.Button();
			this.btnLeft = new System.Windows.Forms.Button();
			this.btnRight = new System.Windows.Forms.Button();
			this.btnHome = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.panelConnect = new System.Windows.Forms.Panel();
			this.btnBluetoothTestPage = new System.Windows.Forms.Button();
			this.btnWiFiTestPage = new System.Windows.Forms.Button();
			this.btnCableTestPage = new System.Windows.Forms.Button();
			this.btnExit = new System.Windows.Forms.Button();
			this.btnHelpOptions = new System.Windows.Forms.Button();
			this.btnWiFi = new System.Windows.Forms.Button();
			this.btnBluetooth = new System.Windows.Forms.Button();
			this.btnCable = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.panelConnect.SuspendLayout();
			this.SuspendLayout();
			// 
			// serialPort
			// 
			this.serialPort.BaudRate = 57600;
			this.serialPort.PortName = "COM0";
			// 
			// listLinked
			// 
			this.listLinked.BackColor = System.Drawing.Color.LightYellow;
			this.listLinked.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
			this.listLinked.Location = new System.Drawing.Point(0, 0);
			this.listLinked.Name = "listLinked";
			this.listLinked.Size = new System.Drawing.Size(240, 268);
			this.listLinked.TabIndex = 2;
			// 
			// textBox
			// 
			this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.textBox.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(128)), ((System.Byte)(255)), ((System.Byte)(128)));
			this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.textBox.Font = new System.Drawing.Font("Tahoma", 16F, System.Drawing.FontStyle.Bold);
			this.textBox.Location = new System.Drawing.Point(0, 102);
			this.textBox.Name = "textBox";
			this.textBox.Size = new System.Drawing.Size(240, 32);
			this.textBox.TabIndex = 3;
			this.textBox.Text = "textBox";
			this.textBox.Visible = false;
			// 
			// btnSelect
			// 
			this.btnSelect.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.btnSelect.Enabled = false;
			this.btnSelect.Location = new System.Drawing.Point(120, 268);
			this.btnSelect.Name = "btnSelect";
			this.btnSelect.Size = new System.Drawing.Size(80, 27);
			this.btnSelect.TabIndex = 4;
			this.btnSelect.Text = "Select";
			this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
			// 
			// btnLeft
			// 
			this.btnLeft.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.btnLeft.Enabled = false;
			this.btnLeft.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btnLeft.Location = new System.Drawing.Point(0, 268);
			this.btnLeft.Name = "btnLeft";
			this.btnLeft.Size = new System.Drawing.Size(40, 27);
			this.btnLeft.TabIndex = 5;
			this.btnLeft.Text = "-";
			this.btnLeft.Click += new System.EventHandler(this.btnLeft_Click);
			// 
			// btnRight
			// 
			this.btnRight.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.btnRight.Enabled = false;
			this.btnRight.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btnRight.Location = new System.Drawing.Point(200, 268);
			this.btnRight.Name = "btnRight";
			this.btnRight.Size = new System.Drawing.Size(40, 27);
			this.btnRight.TabIndex = 6;
			this.btnRight.Text = "+";
			this.btnRight.Click += new System.EventHandler(this.btnRight_Click);
			// 
			// btnHome
			// 
			this.btnHome.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.btnHome.Enabled = false;
			this.btnHome.Location = new System.Drawing.Point(40, 268);
			this.btnHome.Name = "btnHome";
			this.btnHome.Size = new System.Drawing.Size(80, 27);
			this.btnHome.TabIndex = 7;
			this.btnHome.Text = "Home";
			this.btnHome.Click += new System.EventHandler(this.btnHome_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.btnCancel.Enabled = false;
			this.btnCancel.Location = new System.Drawing.Point(120, 134);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(120, 28);
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Visible = false;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.btnOK.Enabled = false;
			this.btnOK.Location = new System.Drawing.Point(0, 134);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(120, 28);
			this.btnOK.TabIndex = 9;
			this.btnOK.Text = "OK";
			this.btnOK.Visible = false;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// panelConnect
			// 
			this.panelConnect.Controls.Add(this.btnBluetoothTestPage);
			this.panelConnect.Controls.Add(this.btnWiFiTestPage);
			this.panelConnect.Controls.Add(this.btnCableTestPage);
			this.panelConnect.Controls.Add(this.btnExit);
			this.panelConnect.Controls.Add(this.btnHelpOptions);
			this.panelConnect.Controls.Add(this.btnWiFi);
			this.panelConnect.Controls.Add(this.btnBluetooth);
			this.panelConnect.Controls.Add(this.btnCable);
			this.panelConnect.Controls.Add(this.pictureBox1);
			this.panelConnect.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelConnect.Location = new System.Drawing.Point(0, 0);
			this.panelConnect.Name = "panelConnect";
			this.panelConnect.Size = new System.Drawing.Size(240, 294);
			// 
			// btnBluetoothTestPage
			// 
			this.btnBluetoothTestPage.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnBluetoothTestPage.Location = new System.Drawing.Point(173, 79);
			this.btnBluetoothTestPage.Name = "btnBluetoothTestPage";
			this.btnBluetoothTestPage.Size = new System.Drawing.Size(58, 34);
			this.btnBluetoothTestPage.TabIndex = 8;
			this.btnBluetoothTestPage.Text = "Test Page";
			this.btnBluetoothTestPage.Click += new System.EventHandler(this.btnBluetoothTestPage_Click);
			// 
			// btnWiFiTestPage
			// 
			this.btnWiFiTestPage.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnWiFiTestPage.Location = new System.Drawing.Point(173, 139);
			this.btnWiFiTestPage.Name = "btnWiFiTestPage";
			this.btnWiFiTestPage.Size = new System.Drawing.Size(58, 34);
			this.btnWiFiTestPage.TabIndex = 9;
			this.btnWiFiTestPage.Text = "Test Page";
			this.btnWiFiTestPage.Click += new System.EventHandler(this.btnWiFiTestPage_Click);
			// 
			// btnCableTestPage
			// 
			this.btnCableTestPage.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnCableTestPage.Location = new System.Drawing.Point(173, 20);
			this.btnCableTestPage.Name = "btnCableTestPage";
			this.btnCableTestPage.Size = new System.Drawing.Size(58, 34);
			this.btnCableTestPage.TabIndex = 7;
			this.btnCableTestPage.Text = "Test Page";
			this.btnCableTestPage.Click += new System.EventHandler(this.btnCableTestPage_Click);
			// 
			// btnExit
			// 
			this.btnExit.Font = new System.Drawing.Font("Tahoma", 10F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))));
			this.btnExit.Location = new System.Drawing.Point(26, 256);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(182, 31);
			this.btnExit.TabIndex = 5;
			this.btnExit.Text = "E&xit";
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// btnHelpOptions
			// 
			this.btnHelpOptions.Font = new System.Drawing.Font("Tahoma", 10F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))));
			this.btnHelpOptions.Location = new System.Drawing.Point(26, 202);
			this.btnHelpOptions.Name = "btnHelpOptions";
			this.btnHelpOptions.Size = new System.Drawing.Size(182, 44);
			this.btnHelpOptions.TabIndex = 3;
			this.btnHelpOptions.Text = "Help and &Options";
			this.btnHelpOptions.Click += new System.EventHandler(this.btnHelpOptions_Click);
			// 
			// btnWiFi
			// 
			this.btnWiFi.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btnWiFi.Location = new System.Drawing.Point(12, 134);
			this.btnWiFi.Name = "btnWiFi";
			this.btnWiFi.Size = new System.Drawing.Size(158, 44);
			this.btnWiFi.TabIndex = 2;
			this.btnWiFi.Text = "Connect via &TCP/IP";
			this.btnWiFi.Click += new System.EventHandler(this.btnWiFi_Click);
			// 
			// btnBluetooth
			// 
			this.btnBluetooth.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btnBluetooth.Location = new System.Drawing.Point(12, 74);
			this.btnBluetooth.Name = "btnBluetooth";
			this.btnBluetooth.Size = new System.Drawing.Size(158, 44);
			this.btnBluetooth.TabIndex = 1;
			this.btnBluetooth.Text = "Connect via &Bluetooth";
			this.btnBluetooth.Click += new System.EventHandler(this.btnBluetooth_Click);
			// 
			// btnCable
			// 
			this.btnCable.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btnCable.Location = new System.Drawing.Point(12, 15);
			this.btnCable.Name = "btnCable";
			this.btnCable.Size = new System.Drawing.Size(158, 44);
			this.btnCable.TabIndex = 0;
			this.btnCable.Text = "Connect via &Cable";
			this.btnCable.Click += new System.EventHandler(this.btnCable_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(240, 294);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Controls.Add(this.panelConnect);
			this.Controls.Add(this.btnLeft);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.textBox);
			this.Controls.Add(this.btnHome);
			this.Controls.Add(this.btnRight);
			this.Controls.Add(this.btnSelect);
			this.Controls.Add(this.listLinked);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MinimizeBox = false;
			this.Name = "MainForm";
			this.Text = "Velsavik Mobile Setup (Beta)";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
			this.panelConnect.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// KeyPreview is on, so the form sees keys before the focused control; when e.Handled stays
		/// false the list box still handles the key itself, for example to move its selection.
		/// </summary>
		void MainForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Up)
			{
				if (jog_dial_mode)
				{
					// In jog-dial mode Up lowers the value and Down raises it.
					decrement_value();
					e.Handled = true;
				}
				else
				{
					e.Handled = false;
				}
			}

			else if (e.KeyCode == Keys.Down)
			{
				if (jog_dial_mode)
				{
					increment_value();
					e.Handled = true;
				}
				else
				{
					e.Handled = false;
				}
			}

			else if (e.KeyCode == Keys.Left)		// Left Button (-)
			{
				if (gui_state == State.LINKED)
				{
					decrement_value();
					e.Handled = true;
				}
				else
				{
					e.Handled = false;
				}
			}

			else if (e.KeyCode == Keys.Right)		// Right Button (+)
			{
				if (gui_state == State.LINKED)
				{
					increment_value();
					e.Handled = true;
				}
				else
				{
					e.Handled = false;
				}
			}

			else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.LButton)	// can be generated by both "Hardware Buttons" and "Software Buttons" 
			{
				if (gui_state == State.LINKED)
				{
					if (jog_dial_mode)
					{
						disable_jog_dial_mode();
					}
					else
					{
						// SelectedIndex is -1 when no row is selected, and then nothing is sent.
						if (listLinked.SelectedIndex >= 0)
						{
							// A bare "<id\n" selects that entry on the printer, and the reply is
							// parsed at once, often redrawing the whole list.
							send_bytes("<" + id_list[listLinked.SelectedIndex] + "\n");
							parse_response();
						}
					}
				}
				else if (gui_state == State.EDIT)
				{
					enter_textbox_edit();
				}
				e.Handled = true;
			}

			else if (e.KeyCode == Keys.Escape)
			{
				// In the menu, Escape first leaves jog-dial mode, and only a second press reloads
				// the menu from the top.
				if (gui_state == State.LINKED)
				{
					if (jog_dial_mode)
					{
						disable_jog_dial_mode();
					}
					else
					{
						show_listLinked();
					}
				}
				else if (gui_state == State.EDIT)
				{
					escape_textbox_edit();
				}
				e.Handled = true;
			}
			else
			{
				e.Handled = false;
			}
		}
		/// <summary>
		/// Sends "&lt;id+\n" for the selected row and parses the reply; for id "A1" the command is
		/// "&lt;A1+\n". decrement_value is the same with '-'.
		/// </summary>
		private void increment_value()
		{
			if (listLinked.SelectedIndex >= 0)
			{
				if (printer_ready)
				{
					send_bytes("<" + id_list[listLinked.SelectedIndex] + "+" + "\n");
					parse_response();
				}
			}
		}
		private void decrement_value()
		{
			if (listLinked.SelectedIndex >= 0)
			{
				if (printer_ready)
				{
					send_bytes("<" + id_list[listLinked.SelectedIndex] + "-" + "\n");
					parse_response();
				}
			}
		}
		/// <summary>
		/// Restores the normal list colours that enable_emphasize_item greyed out during editing or
		/// jog-dial mode.
		/// </summary>
		private void disable_emphasize_item()
		{
			listLinked.BackColor = Color.LightYellow;
			listLinked.ForeColor = Color.Black;
			listLinked.Focus();
		}
		private void enable_emphasize_item()
		{
			listLinked.ForeColor = Color.LightGray;
		}
		private void enable_jog_dial_mode()
		{
			jog_dial_mode = true; 
			enable_emphasize_item();
		}
		private void disable_jog_dial_mode()
		{
			jog_dial_mode = false;
			disable_emphasize_item();
		}
		/// <summary>
		/// Leaves text entry without sending anything and restores the menu button labels, title
		/// and state.
		/// </summary>
		private void escape_textbox_edit()
		{
			hide_textbox();
			listLinked.Enabled = true;
			disable_emphasize_item();
			btnLeft.Text = "-";
			btnRight.Text = "+";
			Text = "Connected to Printer";
			gui_state = State.LINKED;

		}
		/// <summary>
		/// Hides the text box, then sends "&lt;id:text\n" for the row saved in current_index, for
		/// example "&lt;B2:Hello\n". Empty text is not sent, and the form goes back to the menu
		/// state either way.
		/// </summary>
		private void enter_textbox_edit()
		{
			hide_textbox();
			listLinked.Enabled = true;
			disable_emphasize_item();
			if (textBox.Text != "")
			{
				send_bytes("<" + id_list[current_index] + ":" + textBox.Text + "\n");
				parse_response();
			}
			btnLeft.Text = "-";
			btnRight.Text = "+";
			Text = "Connected to Printer";
			gui_state = State.LINKED;
		}

		void hide_textbox()
		{
			textBox.Hide();
			btnOK.Visible = false;
			btnCancel.Visible = false;
			btnOK.Enabled = false;
			btnCancel.Enabled = false;
			btnLeft.Visible = true;
			btnRight.Visible = true;
			btnHome.Visible = true;
			btnSelect.Visible = true;
			// The soft input panel is only toggled when running on Windows CE.
			if(Environment.OSVersion.Platform == PlatformID.WinCE &&
				Environment.OSVersion.Platform != PlatformID.Win32Windows)
			{
				hide_mobile_input_panel(); 
			}
		}

		/// <summary>
		/// Outside jog-dial mode this sends the selection command for the chosen row; in jog-dial
		/// mode it only restores the list colours.
		/// </summary>
		private void btnSelect_Click(object sender, System.EventArgs e)
		{
			if (gui_state == State.LINKED)
			{
				if (listLinked.SelectedIndex >= 0)
				{
					if (jog_dial_mode == false)
					{
						send_bytes("<" + id_list[listLinked.SelectedIndex] + "\n");
						parse_response();
					}
					else
					{
						disable_emphasize_item();
					}
				}
				listLinked.Focus();
			}
		}

		private void btnHome_Click(object sender, System.EventArgs e)
		{
			if (gui_state == State.LINKED)
			{
				// The same menu request that show_listLinked sends; the reply rebuilds the list
				// from the top.
				send_bytes("<G!\n");
				parse_response();
				listLinked.Focus();
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			if (gui_state == State.EDIT)
			{
				enter_textbox_edit();
			}
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			if (gui_state == State.EDIT)
			{
				escape_textbox_edit();
			}
		}

		private void btnRight_Click(object sender, System.EventArgs e)
		{
			if (gui_state == State.LINKED)
			{
				increment_value();
				listLinked.Focus();
			}
		}

		private void btnLeft_Click(object sender, System.EventArgs e)
		{
			if (gui_state == State.LINKED)
			{
				decrement_value();
				listLinked.Focus();
			}
		}

		/// <summary>
		/// Clears the list and disables the +/- buttons, so no stale rows or commands remain from
		/// the previous session.
		/// </summary>
		private void show_panelConnect()
		{
			Text = "Mobile Setup (v2.0)";
			panelConnect.Visible = true;
			panelConnect.BringToFront();
			listLinked.Visible = false;
			listLinked.Items.Clear();
			btnLeft.Enabled = false;
			btnRight.Enabled = false;
			btnCable.Focus();
			gui_state = State.CONNECT;
		}

		/// <summary>
		/// Opens the menu session: it shows the list, enables the navigation buttons, and resets
		/// list_ctr so the reply fills rows from 0. It then sends the escape sequence and the menu
		/// request and parses the full reply before entering the LINKED state.
		/// </summary>
		private void show_listLinked()
		{
			panelConnect.Hide();
			id_list.Initialize();
			text_list.Initialize();
			listLinked.Visible = true;
			listLinked.Enabled = true;
			listLinked.Focus();
			if (jog_dial_mode == true)
			{
				disable_jog_dial_mode();
			}
			btnHome.Text = "Main Menu";
			btnSelect.Text = "Select";
			btnHome.Enabled = true;
			btnSelect.Enabled = true;
			btnLeft.Enabled = true;
			btnRight.Enabled = true;
			list_ctr = 0;
			send_bytes(ESCAPE_SEQUENCE, 0, ESCAPE_SEQUENCE.Length);
			send_bytes("<G!\n"); // send command to start entering menu mode
			parse_response();
			gui_state = State.LINKED;
		}

		/// <summary>
		/// Text entry replaces the navigation buttons with OK and Cancel; hide_textbox reverses
		/// every one of these settings.
		/// </summary>
		void show_text_entry_box()
		{
			textBox.Text = "";
			textBox.Show();
			textBox.Focus();
			btnOK.Enabled = true;
			btnCancel.Enabled = true;
			btnOK.Visible = true;
			btnCancel.Visible = true;
			btnLeft.Visible = false;
			btnRight.Visible = false;
			btnHome.Visible = false;
			btnSelect.Visible = false;
			if(Environment.OSVersion.Platform == PlatformID.WinCE &&
				Environment.OSVersion.Platform != PlatformID.Win32Windows)
			{
				show_mobile_input_panel(); 
			}
		}
		/// <summary>
		/// Setting Enabled on an InputPanel shows the device's soft keyboard;
		/// hide_mobile_input_panel clears it the same way.
		/// </summary>
		void show_mobile_input_panel()
		{
			Microsoft.WindowsCE.Forms.InputPanel my_input_panel = new Microsoft.WindowsCE.Forms.InputPanel();
			my_input_panel.Enabled = true;
		}
		void hide_mobile_input_panel()
		{
			Microsoft.WindowsCE.Forms.InputPanel my_input_panel = new Microsoft.WindowsCE.Forms.InputPanel();
			my_input_panel.Enabled = false; 
		}
		/******************************************************
		 * This function receives list of text from the printer.
		 * The function buffers all who are sent into the array
		 * with the corresponding index, the received IDs are saved
		 * on another array with a corresponding index also.
		 *******************************************************/
		private void parse_response()
		{
			char c;
			bool reading_text = false;	// true while an entry's text, after its '<id:', is being read

			// The loop below reads one byte at a time and dispatches on it until the reply ends
			// with 0x03, a line update completes, or one of the early-return bytes arrives.
			printer_ready = false;

			end_of_text = false;
			while (!end_of_text)
			{

				try
				{
					// A read failure such as a timeout or a closed TCP stream ends the whole
					// session here.
					c = get_next_byte();
				}
				catch
				{
					disconnect();
					return;
				}

				if (c == 0x03)		// ETX Character
				{
					// In a full redraw, rows past list_ctr belong to an older, longer menu: if 10
					// rows were shown and 6 arrived, rows 6 to 9 are removed.
					if (!line_update_mode)
					{
						while (list_ctr < listLinked.Items.Count)		// remove unused  lines
						{
							listLinked.Items.RemoveAt(list_ctr);
						}
					}
					listLinked.EndUpdate();
					listLinked.Refresh();
					printer_ready = true;
					end_of_text = true;
				}
		
				else if (c == 0x04)
				{
					// Byte 0x04 ends the session, and the form goes back to the connect panel.
					listLinked.EndUpdate();
					disconnect();
					return;
				}

				else if (c == 0x05)
				{
					// Byte 0x05 makes the following line the window title.
					Text = get_next_line();
				}
			
				else if (c == 0x07)		// Edit Feature on GUI
				{							// means user clicked edit on printer
					// Byte 0x07 asks for text input: the list is locked, the text box is shown and
					// the parse returns without waiting for 0x03; the typed text is sent later by
					// enter_textbox_edit.
					gui_state = State.EDIT;
					current_index = listLinked.SelectedIndex;
					enable_emphasize_item();
					Text = "Please enter text string...";
					listLinked.Enabled = false;
					show_text_entry_box();
					printer_ready = true;
					return;												
				}

				else if (c == 0x08)
				{
					continue;
				}

				else if (c == 0x0B)
				{
					// Byte 0x0B starts a one-row update aimed at the selected row.
					listLinked.BeginUpdate();
					list_ctr = (byte)(listLinked.SelectedIndex);
					line_update_mode = true;
				}
				else if (c == 0x0C) // Form Feed Character
				{
					/*clear listbox first, before receiving data from printer*/
					listLinked.BeginUpdate();
					// Byte 0x0C starts a full redraw: rows are overwritten from 0, and 0x03 trims
					// any left over.
					list_ctr = 0;
					line_update_mode = false;
				}
				else if (c == 0x0E)		// File System Feature on GUI
				{							// means printer sends its settings to be saved in a file
					// Byte 0x0E is followed by a file name, a 4-byte size and then the file
					// content, which is saved on the device.
					receive_filename();
					receive_filesize();
					save_file_using_name(filename, filesize);
					printer_ready = true;
					return;
				}

				else if (c == 0x0F)		// resource kit feature on GUI
				{
					// Byte 0x0F is followed by a file name; that local file is streamed to the
					// printer byte by byte and the session is closed.
					receive_filename();
					try
					{
						// Only a bare name is accepted, so the file always comes from the working
						// directory.
						if (!is_plain_file_name(filename))
							throw new ArgumentException("filename");
						using (StreamReader sr = new StreamReader(filename))
						{
							while (!sr.EndOfStream)
							{
								// Read returns a character code, and the byte cast keeps only its
								// low 8 bits.
								send_bytes((byte)sr.Read());
							}
						}
						MessageBox.Show("Settings sent to printer.");
					}
					catch
					{
						MessageBox.Show("Error: Unable to open the file.");
					}
					disconnect(); 
					printer_ready = true;
					return;
				}

				else if (c == '<')
				{
					// The id is the two chars that follow '<'; for "<A1:Speed\n" it is "A1".
					// Without a ':' after it, the entry stores the id but adds no text and no row.
					id_list[list_ctr] = get_next_byte().ToString() + get_next_byte().ToString();
					c = get_next_byte();
					if (c == ':')
					{
						char_ctr = 0;
						reading_text = true;
						while (reading_text == true)
						{
							c = get_next_byte();
							if (c == '\n')	// line feed
							{
								/* clear text buffer first before receiving new data */
								while (char_ctr < text_buffer.Length)
								{
									// Padding with '\0' keeps characters of a longer previous
									// entry out of this one; "Speed" becomes 5 chars followed by
									// 35 NULs, so every entry string is 40 chars long.
									text_buffer[char_ctr] = '\0';
									char_ctr++;
								}

								text_list[list_ctr] = new string(text_buffer);
								if (line_update_mode == true)
								{
									// In line-update mode one row is replaced and the parse ends
									// here, without waiting for 0x03.
									listLinked.Items[list_ctr] = text_list[list_ctr];
									listLinked.EndUpdate();
									listLinked.Refresh();
									reading_text = false;
									end_of_text = true;
									printer_ready = true;
									line_update_mode = false;
								}
								else
								{
									// Rows are added while the list is shorter than the incoming
									// menu and overwritten otherwise.
									if (list_ctr >= listLinked.Items.Count)
										listLinked.Items.Add(text_list[list_ctr]);
									else
										listLinked.Items[list_ctr] = text_list[list_ctr];
									list_ctr++;
								}
								reading_text = false;
							}
							else if (c == '\r')	// carrage return
							{
								// Carriage returns are dropped, so both "\r\n" and "\n" endings
								// work.
								continue;
							}
							else if (char_ctr < text_buffer.Length)		// a longer line is cut to the buffer
							{
								text_buffer[char_ctr] = c;
								char_ctr++;
							}
						}//while (reading_text == true)
					}//if (c == ':')
				}//if (c == '<')
			}//while (end_of_text == false)
		}

		/// <summary>
		/// Connects with the transport named by requested_method ('T' for TCP, 'C' for the cable
		/// serial settings, 'B' for the Bluetooth serial settings). It then checks that the printer
		/// answers and either asks for a test page or opens the menu. Each failure shows a message
		/// and returns before the handshake.
		/// </summary>
		void connect(char requested_method, bool testpage_requested)
		{
			/* reads saved printer settings, once done, switch to requested connection */
			noError = true;
			// Reloading here picks up any changes made to cfg.txt since the form started.
			Load_MobileSetupSettings();
			if (requested_method == 'T')	// if requested wifi
			{
				comm_method = 'T';
				btnWiFi.Enabled = false;
				btnWiFiTestPage.Enabled = false;
				try
				{
					/* try to parse current IP setting */
					IPAddress ipAddress = IPAddress.Parse(WIFIIPAddr);
					// ToUInt16 throws for text that is not a number and for values above 65535;
					// the catch below reports both cases as an invalid address.
					int portnumber = System.Convert.ToUInt16(WIFIPort);
					TCP_endpoint = new IPEndPoint(ipAddress, portnumber);
					// A closed Socket cannot connect again, so every attempt uses a new one.
					TCP_socket.Close();		// the last connection's socket, or one that never connected
					TCP_socket = new System.Net.Sockets.Socket(TCP_endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				}
				catch
				{
					MessageBox.Show("Invalid TCP/IP address");
					btnWiFi.Enabled = true;
					btnWiFiTestPage.Enabled = true;
					noError = false;
					return; 
				}

				try
				{
					/* try to contact the printer, using this settings */
					TCP_socket.Connect(TCP_endpoint);
					TCP_stream = new NetworkStream(TCP_socket);
					TCP_stream.ReadTimeout = 3000;		// as for the serial port: a printer that does not answer is not waited for
				}
				catch
				{
					MessageBox.Show("Unable to contact printer at " + WIFIIPAddr + " (port " + WIFIPort + "). Please ensure you can PING this IP address. You can specify a different address or port by clicking 'Help and Options'.");
					noError = false;
					btnWiFi.Enabled = true;
					btnWiFiTestPage.Enabled = true;
					return;
				}
				btnWiFi.Enabled = true;
				btnWiFiTestPage.Enabled = true;
			}// if (requested_method == 'T')
			else
			{
				comm_method = 'S';
				// PortName cannot be changed while the port is open, so the port is closed before
				// the settings are applied.
				if (serialPort.IsOpen)
				{
					serialPort.Close();
				}
				/* if user requested cable */
				if (requested_method == 'C')
				{
					SetComPort(SerialCom);		// get settings saved for cable
					SetBaudRate(SerialBaud);
					SetDataBit(SerialDataBit);
					SetStopBit(SerialStopBit);
					SetParity(SerialParity);
				}
				/* otherwise, user requested wireless, so adopt Bluetooth settings */
				else if(requested_method == 'B')
				{
					SetComPort(BTCom);		// get settings saved for Bluetooth
					SetBaudRate(BTBaud);
					SetDataBit(BTDataBit);
					SetStopBit(BTStopBit);
					SetParity(BTParity);
				}
				/* set com port read and write timeout to 3 seconds or 2 seconds respectively */
				serialPort.WriteTimeout = 2000;		// set write-timeout to 2 seconds
				serialPort.ReadTimeout = 3000;		// set read-timeout to 3 seconds

				try
				{
					/* try to open the port, discard any in-comming bytes */
					serialPort.Open();
					serialPort.DiscardInBuffer();
				}
				catch
				{
					MessageBox.Show("Unable to open " + serialPort.PortName + ". You can specify a different port by clicking 'Help and Options'.");
					noError = false;
					show_panelConnect();
					return;
				}

			}//else
			if (noError)
			{
				gui_state = State.CONNECTING;
				try
				{
					send_bytes(ESCAPE_SEQUENCE, 0, ESCAPE_SEQUENCE.Length); // escape from printing mode, if applicable (Cable and Bluetooth) 
					
					// The printer must answer the escape sequence with the byte 6 within the
					// 3-second read timeout; any other byte or a timeout counts as no answer.
					if (6 != get_next_byte())
					{
						printer_not_responding();
					}
					else
					{
						if (testpage_requested == true)
						{
							
							// The test-page command is sent, and the link is closed without
							// waiting for a reply.
							send_bytes("<C1\n");
							disconnect();
						}
						else
							show_listLinked();
					}
				}
				catch
				{
					printer_not_responding();
				}
			}
		}

		/// <summary>
		/// send_bytes sends nothing when the transport is already closed, so this is harmless after
		/// a failed read.
		/// </summary>
		void tell_printer_to_disconnect()
		{
			send_bytes("<CD\n");
		}
		private void printer_not_responding()
		{
			MessageBox.Show("Printer not responding.");
			tell_printer_to_disconnect();
			disconnect();
		}
		/// <summary>
		/// Both transports use a 3-second read timeout, so a silent printer throws here instead of
		/// blocking.
		/// </summary>
		private char get_next_byte()
		{
			try
			{
				if (comm_method == 'T')
				{
					char return_value = (char)TCP_stream.ReadByte();
					if (return_value == '\uffff')		// ReadByte gave -1: the printer closed the connection
						throw new EndOfStreamException();
					return return_value;
				}
				else
				{
					return ((char)(serialPort.ReadChar()));
				}
			}
			catch
			{
				// In the LINKED and CONNECTING states the caller handles the failure; in any other
				// state the session is closed here. The exception is rethrown in both cases.
				if (gui_state == State.LINKED ||
					gui_state == State.CONNECTING)
				{
					;
				}
				else
				{
					disconnect();
				}
				throw;
			}
		}

		string get_next_line()
		{
			bool waitchar = true;
			int buffer_index = 0;
			if (comm_method == 'T')		// wifi version
			{
				while (waitchar == true)
				{
					text_buffer[buffer_index] = get_next_byte();
					// The '\n' is replaced by '\0' to end the string; on a serial link ReadLine
					// handles this itself.
					if (text_buffer[buffer_index] == '\n')
					{
						text_buffer[buffer_index] = '\0';
						waitchar = false;
					}
					else if (buffer_index < text_buffer.Length - 1)		// a longer line is cut to the buffer
						buffer_index++;
				}
				return (new string(text_buffer));
			}
			else
				return serialPort.ReadLine();
		}
		/// <summary>
		/// ASCII encoding gives one byte per char, so tx.Length is also the byte count. If the
		/// chosen transport is not open, nothing is sent.
		/// </summary>
		void send_bytes(string tx)
		{
			if ((comm_method == 'T') && (TCP_socket.Connected))
			{
				byte[] tx_bytes = System.Text.Encoding.ASCII.GetBytes(tx);
				TCP_stream.Write(tx_bytes, 0, tx.Length);
				return;
			}
			if ((comm_method == 'S') && (serialPort.IsOpen))
				serialPort.Write(tx);
		}
		/// <summary>
		/// Sends raw bytes such as ESCAPE_SEQUENCE without any text encoding.
		/// </summary>
		void send_bytes(byte[] tx, int offset, int size)
		{
			if ((comm_method == 'T') && (TCP_socket.Connected))
				TCP_stream.Write(tx, offset, size);
			else if ((comm_method == 'S') && (serialPort.IsOpen))
				serialPort.Write(tx, offset, size);
		}
		/// <summary>
		/// Sends a single byte, used for the file stream and the start byte 6 of a file transfer.
		/// </summary>
		void send_bytes(byte tx)
		{
			byte[] tx_bytes = new byte[1];
			tx_bytes[0] = tx;
			if ((comm_method == 'T') && (TCP_socket.Connected))
				TCP_stream.Write(tx_bytes, 0, 1);
			else if ((comm_method == 'S') && (serialPort.IsOpen))
				serialPort.Write(tx_bytes, 0, 1);
		}
		/// <summary>
		/// Closes whichever transport comm_method names, then stops any running parse and returns
		/// to the connect panel; it is called from many failure paths, so each step checks that the
		/// transport is still open.
		/// </summary>
		void disconnect()
		{
			if (comm_method == 'S')		// disconnect cable/bluetooth port
			{
				if (serialPort.IsOpen)
				{
					serialPort.DiscardInBuffer();
					serialPort.Close();
				}
			}
			else if (comm_method == 'T')		// disconnect wifi port
			{
				if (TCP_socket.Connected)
				{
					TCP_stream.Close();
					TCP_socket.Close();
				}
			}
			noError = false;
			end_of_text = true;
			show_panelConnect();
		}

		private void SetComPort(string SelectedCommPort)
		{
			serialPort.PortName = SelectedCommPort;
		}
		/// <summary>
		/// A value not in the list, including null, leaves the current rate unchanged; the designer
		/// starts the port at 57600. SetDataBit, SetStopBit and SetParity follow the same rule.
		/// </summary>
		private void SetBaudRate(string Settings)
		{
			switch (Settings)
			{
				case "2400":
					serialPort.BaudRate = 2400;
					break;
				case "4800":
					serialPort.BaudRate = 4800;
					break;
				case "9600":
					serialPort.BaudRate = 9600;
					break;
				case "19200":
					serialPort.BaudRate = 19200;
					break;
				case "38400":
					serialPort.BaudRate = 38400;
					break;
				case "57600":
					serialPort.BaudRate = 57600;
					break;
				default:
					break;
			}
		}

		private void SetDataBit(string Settings)
		{ 
			switch (Settings)
			{
				case "7":
					serialPort.DataBits = 7;
					break;
				case "8":
					serialPort.DataBits = 8;
					break;
				default:
					break;
			}
		}

		private void SetStopBit(string Settings)
		{
			switch (Settings)
			{
				case "1":
					serialPort.StopBits = StopBits.One;
					break;
				case "2":
					serialPort.StopBits = StopBits.Two;
					break;
				default:
					break;
			}
		}

		private void SetParity(string Settings)
		{
			switch (Settings)
			{
				case "None":
					serialPort.Parity = Parity.None;
					break;
				case "Odd":
					serialPort.Parity = Parity.Odd;
					break;
				case "Even":
					serialPort.Parity = Parity.Even;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Reads up to 12 chars, stopping at '\n'; "CFG.TXT\n" gives "CFG.TXT". With 12 chars and
		/// no '\n', the read stops and the '\n' stays in the stream.
		/// </summary>
		void receive_filename()
		{
			char [] temp_name = new char[12];
			for (byte i = 0; i < temp_name.Length; i++)
			{
				char c = get_next_byte();
				if (c == '\n')
				{
					break;
				}
				else
				{
					temp_name[i] = c;
				}
			}
			filename = new string(temp_name).TrimEnd('\0');
		}

		/// <summary>
		/// Rejects empty, "." and ".." and anything with a directory part: for "sub\\a.txt",
		/// GetFileName returns "a.txt", which differs, so the name is refused.
		/// </summary>
		private static bool is_plain_file_name(string name)
		{
			return name != null && name.Length > 0 && name != "." && name != ".."
				&& Path.GetFileName(name) == name;
		}

		void receive_filesize()
		{
			byte [] temp_filesize = new byte[4];
			// The first byte received is stored last, so on a little-endian host the size arrives
			// most significant byte first: the bytes 00 00 01 02 give 258.
			for (byte i = (byte)(temp_filesize.Length); i > 0; i--)
				temp_filesize[i-1] = (byte)get_next_byte();
			filesize = System.BitConverter.ToUInt32(temp_filesize, 0);
		}
		/// <summary>
		/// Creates the file, sends the byte 6 to start the transfer, then reads exactly filesize
		/// bytes into it. Because the file is created first, a bad name or a failed create means
		/// the printer is never told to start.
		/// </summary>
		public void save_file_using_name(string filename, uint filesize)
		{
			try
			{
				if (!is_plain_file_name(filename))
					throw new ArgumentException("filename");
				StreamWriter filehandle = new StreamWriter(filename);
				send_bytes(0x06);		// start sending the file
				try
				{
					for (uint i = 0; i < filesize; i++)
						filehandle.Write(get_next_byte());
				}
				catch
				{
					MessageBox.Show("Error: GUI Unable to write to file.");
					filehandle.Close();
					return;
				}
				try
				{
					filehandle.Flush();
					filehandle.Close();
				}
				catch
				{
					MessageBox.Show("Error: GUI Unable to save file.");
					return;
				}
			}
			catch
			{
				MessageBox.Show("Error: GUI Unable to create new file.");
				return;
			}
			MessageBox.Show("Successfully saved " + filename); 

		}
		/// <summary>
		/// Writes a header line, the values and a blank line for each block, in the exact order
		/// Load_MobileSetupSettings reads them back.
		/// </summary>
		public void Save_MobileSetupSettings()
		{
			try
			{
				StreamWriter filehandle = new StreamWriter("cfg.txt");
				/* Serial Settings Chunk */
				filehandle.WriteLine("SERIAL: ");
				filehandle.WriteLine(SerialCom);
				filehandle.WriteLine(SerialBaud);
				filehandle.WriteLine(SerialDataBit);
				filehandle.WriteLine(SerialStopBit);
				filehandle.WriteLine(SerialParity);
				filehandle.WriteLine();
				/* Bluetooth Settings Chunk */
				filehandle.WriteLine("BLUETOOTH: ");
				filehandle.WriteLine(BTCom);
				filehandle.WriteLine(BTBaud);
				filehandle.WriteLine(BTDataBit);
				filehandle.WriteLine(BTStopBit);
				filehandle.WriteLine(BTParity);
				filehandle.WriteLine();
				/* WiFi Settings Chunk */
				filehandle.WriteLine("WIFI: ");
				filehandle.WriteLine(WIFIIPAddr);
				filehandle.WriteLine(WIFIPort);
				filehandle.WriteLine();
				filehandle.Flush();
				filehandle.Close();
			}
			catch
			{
				MessageBox.Show("Error: Unable to write to cfg.txt.");
			}
			
		}
		/// <summary>
		/// Reads values by line position only; the header and blank lines are read but not checked.
		/// If cfg.txt cannot be opened, the catch fills in defaults and writes a new file.
		/// </summary>
		private void Load_MobileSetupSettings()
		{
			try
			{
				StreamReader filehandle = new StreamReader("cfg.txt");
				/* Serial Setting Chunk */
				SerialHeader = filehandle.ReadLine();
				SerialCom = filehandle.ReadLine();
				SerialBaud = filehandle.ReadLine();
				SerialDataBit = filehandle.ReadLine();
				SerialStopBit = filehandle.ReadLine();
				SerialParity = filehandle.ReadLine();
				Blank = filehandle.ReadLine();
				/* Bluetooth Setting Chunk */
				BTHeader = filehandle.ReadLine();
				BTCom = filehandle.ReadLine();
				BTBaud = filehandle.ReadLine();
				BTDataBit = filehandle.ReadLine();
				BTStopBit = filehandle.ReadLine();
				BTParity = filehandle.ReadLine();
				Blank = filehandle.ReadLine();
				/* WiFi Settings Chunk */
				WIFIHeader = filehandle.ReadLine();
				WIFIIPAddr= filehandle.ReadLine();
				WIFIPort = filehandle.ReadLine();
				filehandle.Close();
			}
			catch
			{
				SerialCom = "COM1";
				SerialStopBit = "1";
				SerialParity = "None";
				SerialDataBit = "8";
				SerialBaud = "57600";
				BTCom = "COM6";
				BTStopBit = "1";
				BTParity = "None";
				BTDataBit = "8";
				BTBaud = "57600";
				WIFIIPAddr = "192.0.0.192";
				WIFIPort = "9100";
				Save_MobileSetupSettings();
			}
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// In the menu, closing sends "<GE\n", parses the reply and keeps the form open; a
			// close from any other state disconnects and lets the form close.
			if (gui_state == State.LINKED)
			{
				send_bytes("<GE\n");
				parse_response();
				e.Cancel = true;
			}
			else
			{
				disconnect();
			}
		}

		/// <summary>
		/// The settings form opens without blocking this form.
		/// </summary>
		void show_SettingsForm()
		{
			Settings SettingsForm = new Settings();
			SettingsForm.Show();
			SettingsForm.Focus();
		}

		/// <summary>
		/// The connect buttons pass 'C', 'B' or 'T' with false for a normal menu session.
		/// </summary>
		private void btnCable_Click(object sender, System.EventArgs e)
		{
			connect('C', false);
		}

		private void btnBluetooth_Click(object sender, System.EventArgs e)
		{
			connect('B', false);
		}

		private void btnWiFi_Click(object sender, System.EventArgs e)
		{	
			connect('T', false);
		}

		private void btnHelpOptions_Click(object sender, System.EventArgs e)
		{
			show_SettingsForm();
		}

		private void btnExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// The test-page buttons use the same connection path but pass true, which sends the
		/// test-page command and then disconnects.
		/// </summary>
		private void btnCableTestPage_Click(object sender, System.EventArgs e)
		{
			connect('C', true);
		}

		private void btnBluetoothTestPage_Click(object sender, System.EventArgs e)
		{
			connect('B', true);
		}

		private void btnWiFiTestPage_Click(object sender, System.EventArgs e)
		{
			connect('T', true);
		}
	}
}

/*
 * Lets the user view and edit the connection lines of cfg.txt in a tabbed window.
 * InitializeComponent builds one control for each edited line and records it in fields at that
 * line's index, and the constructor then copies the file's lines into those controls. Save copies
 * the controls' text back over the same indices and rewrites the whole file. Close just shuts the
 * window, so edits are dropped.
 */
using System.IO;
using System.Windows.Forms;


namespace Mobile_Setup
{
	// "Help and Options": shows the connection settings that MainForm keeps in cfg.txt, and saves them
	// in place, in the layout that Load_MobileSetupSettings reads and Save_MobileSetupSettings writes.
	public class Settings : System.Windows.Forms.Form
	{
		// cfg.txt's lines; fields[i] shows line i
		private string [] cfg_lines;
		private System.Windows.Forms.Control [] fields;

		// user interface objects
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabCable;
		private System.Windows.Forms.TabPage tabBluetooth;
		private System.Windows.Forms.TabPage tabWiFi;
		private System.Windows.Forms.TabPage tabHelp;
		private System.Windows.Forms.Label lblHelp;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Button btnClose;

		public Settings()
		{
			InitializeComponent();

			// cfg.txt must already exist and have at least 17 lines, because index 16 is read; a
			// shorter file throws here.
			cfg_lines = File.ReadAllLines("cfg.txt");
			for (int i = 0; i < fields.Length; i++)
			{
				// Entries 0, 6, 7, 13 and 14 stay null because those are section headers and blank
				// lines; no control shows them and Save leaves them unchanged.
				if (fields[i] != null)
					fields[i].Text = cfg_lines[i];
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabCable = new System.Windows.Forms.TabPage();
			this.tabBluetooth = new System.Windows.Forms.TabPage();
			this.tabWiFi = new System.Windows.Forms.TabPage();
			this.tabHelp = new System.Windows.Forms.TabPage();
			this.lblHelp = new System.Windows.Forms.Label();
			this.btnSave = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.fields = new System.Windows.Forms.Control[17];
			this.tabControl.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabCable);
			this.tabControl.Controls.Add(this.tabBluetooth);
			this.tabControl.Controls.Add(this.tabWiFi);
			this.tabControl.Controls.Add(this.tabHelp);
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.Size = new System.Drawing.Size(240, 266);
			// 
			// tabCable: cfg.txt's lines 1 to 5
			// 
			this.tabCable.Name = "tabCable";
			this.tabCable.Text = "Cable";
			add_serial_fields(this.tabCable, 1);
			// 
			// tabBluetooth: cfg.txt's lines 8 to 12
			// 
			this.tabBluetooth.Name = "tabBluetooth";
			this.tabBluetooth.Text = "Bluetooth";
			add_serial_fields(this.tabBluetooth, 8);
			// 
			// tabWiFi: cfg.txt's lines 15 and 16
			// 
			this.tabWiFi.Name = "tabWiFi";
			this.tabWiFi.Text = "TCP/IP";
			add_field(this.tabWiFi, 15, "IP address", new System.Windows.Forms.TextBox());
			add_field(this.tabWiFi, 16, "Port", new System.Windows.Forms.TextBox());
			// 
			// tabHelp
			// 
			this.tabHelp.Controls.Add(this.lblHelp);
			this.tabHelp.Name = "tabHelp";
			this.tabHelp.Text = "Help";
			this.lblHelp.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lblHelp.Name = "lblHelp";
			this.lblHelp.Text = "Cable and Bluetooth: the serial port the printer is on, and its line settings. TCP/IP: the printer's address and port. Save keeps them for the next connect.";
			// 
			// btnSave
			// 
			this.btnSave.Location = new System.Drawing.Point(0, 266);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(120, 28);
			this.btnSave.Text = "&Save";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// btnClose
			// 
			this.btnClose.Location = new System.Drawing.Point(120, 266);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(120, 28);
			this.btnClose.Text = "&Close";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// Settings
			// 
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.btnClose);
			this.MinimizeBox = false;
			this.Name = "Settings";
			this.Text = "Help and Options";
			this.tabControl.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void add_serial_fields(TabPage page, int first_line)
		{
			add_field(page, first_line, "Port", new System.Windows.Forms.TextBox());
			add_field(page, first_line + 1, "Baud rate", new_choice("2400", "4800", "9600", "19200", "38400", "57600"));
			add_field(page, first_line + 2, "Data bits", new_choice("7", "8"));
			add_field(page, first_line + 3, "Stop bits", new_choice("1", "2"));
			add_field(page, first_line + 4, "Parity", new_choice("None", "Odd", "Even"));
		}

		private ComboBox new_choice(params string [] choices)
		{
			ComboBox choice = new System.Windows.Forms.ComboBox();
			choice.Items.AddRange(choices);
			return choice;
		}

		private void add_field(TabPage page, int line, string caption, Control field)
		{
			// Each earlier field added both a label and a control, so half the control count is
			// the row number. On the third call there are 4 controls, so row is 2, the label sits
			// at y 74 and the field at y 72.
			int row = page.Controls.Count / 2;
			Label label = new System.Windows.Forms.Label();
			label.Location = new System.Drawing.Point(4, 10 + row * 32);
			label.Size = new System.Drawing.Size(80, 20);
			label.Text = caption;
			field.Location = new System.Drawing.Point(88, 8 + row * 32);
			field.Size = new System.Drawing.Size(136, 24);
			page.Controls.Add(label);
			page.Controls.Add(field);
			fields[line] = field;
		}

		private void btnSave_Click(object sender, System.EventArgs e)
		{
			// Writes back the lines as they were read when the window opened, so changes made to
			// cfg.txt by anything else while the window is open are overwritten.
			for (int i = 0; i < fields.Length; i++)
			{
				if (fields[i] != null)
					cfg_lines[i] = fields[i].Text;
			}
			File.WriteAllLines("cfg.txt", cfg_lines);
			Close();
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}

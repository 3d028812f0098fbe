/*
 * Drives MainForm end to end through reflection, simulated clicks and keys, against a
 * StandInPrinter on its own loopback port, with socat ptys serving as the Cable and Bluetooth
 * ports. The constructor makes an empty folder the working directory, so each test has its own
 * cfg.txt, and starts a timer that records and closes message boxes. Tests begin with Start or
 * Linked, act through Click, Key and Choose, then check Items, messages or the printer's fields.
 * Eventually polls where the printer acts on its own threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Mobile_Setup.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mobile_Setup.Tests
{
	// Each test starts MainForm in an empty folder, against a stand-in printer of its own; message boxes
	// that the program shows are recorded and closed.
	public class MainFormTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "mobile-setup-" + Guid.NewGuid().ToString("N"));
		readonly StandInPrinter printer = new StandInPrinter();
		/// <summary>
		/// Shared by all instances; tests run one at a time, so the counter is never raced, and
		/// each test takes the next free port.
		/// </summary>
		static int next_port = 9100;
		readonly int port;
		/// <summary>
		/// Texts of the message boxes in the order they appeared.
		/// </summary>
		readonly List<string> messages = new List<string>();
		readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
		/// <summary>
		/// The socat processes started by Link, killed in Dispose.
		/// </summary>
		readonly List<Process> links = new List<Process>();
		MainForm form;

		static readonly string[] TopMenu = { "Setup", "Save settings to file", "Load settings from file", "Exit" };

		public MainFormTests()
		{
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
			// port stays 0 until Listen succeeds; a port already in use throws a SocketException
			// and the next one is tried.
			while (port == 0)
			{
				try { port = printer.Listen(next_port++); }
				catch (System.Net.Sockets.SocketException) { }
			}
			// A forms timer ticks on the UI thread, including inside a message box's modal loop,
			// so the box is closed and the blocked call returns.
			closer.Interval = 100;
			closer.Tick += delegate {
				// Message boxes are found by the framework's internal form type name, and their
				// text is read from its private field.
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
				{
					messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
					box.Close();
				}
			};
			closer.Start();
		}

		public void Dispose()
		{
			closer.Dispose();
			if (form != null && !form.IsDisposed)
			{
				// Setting the connect state first lets Close dispose the window; while linked,
				// Close only returns to the connect panel, as the last test shows.
				form.gui_state = State.CONNECT;
				form.Close();
			}
			foreach (Process link in links)
			{
				if (!link.HasExited)
					link.Kill();
			}
		}

		// starts the program's window, with cfg.txt pointing at the stand-in printer unless told otherwise
		void Start(bool pointAtPrinter = true)
		{
			if (pointAtPrinter)
				SetCfg(15, "127.0.0.1", 16, port.ToString(), 1, Path.Combine(folder, "ttyCable"), 8, Path.Combine(folder, "ttyBluetooth"));
			form = new MainForm();
			form.Show();
			Application.DoEvents();
		}

		// sets lines of cfg.txt (written with defaults if not there): line number, value, ...
		void SetCfg(params object[] changes)
		{
			// Constructing a MainForm writes the default cfg.txt when it is missing, as the first
			// test checks.
			if (!File.Exists("cfg.txt"))
				new MainForm().Dispose();
			string[] lines = File.ReadAllLines("cfg.txt");
			for (int i = 0; i < changes.Length; i += 2)
				lines[(int)changes[i]] = (string)changes[i + 1];
			File.WriteAllLines("cfg.txt", lines);
		}

		// makes the pty that Cable or Bluetooth opens, bridged to the stand-in printer as stubs/start-printer does
		void Link(string name)
		{
			string path = Path.Combine(folder, name);
			// socat makes a pty whose symlink appears at path and bridges it to the printer's
			// port, and wait-slave holds the TCP side until the program opens the pty.
			links.Add(Process.Start("socat", "pty,link=" + path + ",raw,echo=0,wait-slave tcp:127.0.0.1:" + port));
			Eventually(() => File.Exists(path));
		}

		T Field<T>(string name)
		{
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		void Click(string button)
		{
			Field<Button>(button).PerformClick();
			Application.DoEvents();
		}

		void Key(Keys key)
		{
			// Calls the form's OnKeyDown directly, so keys reach the form's own handler whatever
			// control has focus.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(key) });
			Application.DoEvents();
		}

		string[] Items()
		{
			// Trailing NUL characters are removed so that asserts compare only the visible text.
			return Field<ListBox>("listLinked").Items.Cast<string>().Select(item => item.TrimEnd('\0')).ToArray();
		}

		void Choose(string item)
		{
			// An item that isn't listed gives index -1, which clears the selection.
			Field<ListBox>("listLinked").SelectedIndex = Array.IndexOf(Items(), item);
		}

		bool OnConnectPanel()
		{
			return Field<Panel>("panelConnect").Visible && !Field<ListBox>("listLinked").Visible && form.gui_state == State.CONNECT;
		}

		static void Eventually(Func<bool> condition)
		{
			// Pumps messages and waits 50 ms per try, up to 100 tries or about 5 s, then fails if
			// the condition still doesn't hold.
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
			Assert.True(condition());
		}

		void Linked()
		{
			Start();
			Click("btnWiFi");
			Assert.Equal(TopMenu, Items());
		}

		[Fact]
		public void Start_WritesDefaultSettingsAndShowsTheConnectPanel()
		{
			Start(false);
			// Eighteen lines: headers at 0, 7 and 14, blanks at 6, 13 and 17, and the values
			// between them.
			Assert.Equal(new[] { "SERIAL: ", "COM1", "57600", "8", "1", "None", "", "BLUETOOTH: ", "COM6", "57600", "8", "1", "None", "",
				"WIFI: ", "192.0.0.192", "9100", "" }, File.ReadAllLines("cfg.txt"));
			Assert.True(OnConnectPanel());
		}

		[Fact]
		public void Exit_ClosesTheProgram()
		{
			Start();
			Click("btnExit");
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void HelpAndOptions_ShowsCfgAndSavesWhatTheNextConnectUses()
		{
			Start(false);
			Settings settings = OpenSettings();
			Control[] fields = SettingsFields(settings);
			Assert.Equal(new[] { "COM1", "57600", "8", "1", "None" }, fields.Skip(1).Take(5).Select(f => f.Text));
			Assert.Equal(new[] { "COM6", "57600", "8", "1", "None" }, fields.Skip(8).Take(5).Select(f => f.Text));
			Assert.Equal(new[] { "192.0.0.192", "9100" }, fields.Skip(15).Take(2).Select(f => f.Text));

			fields[15].Text = "127.0.0.1";
			SettingsClick(settings, "btnClose");
			Assert.Equal("192.0.0.192", File.ReadAllLines("cfg.txt")[15]);

			settings = OpenSettings();
			fields = SettingsFields(settings);
			fields[15].Text = "127.0.0.1";
			fields[16].Text = port.ToString();
			fields[9].Text = "9600";
			fields[12].Text = "Even";
			SettingsClick(settings, "btnSave");
			Assert.True(settings.IsDisposed);
			Assert.Equal(new[] { "SERIAL: ", "COM1", "57600", "8", "1", "None", "", "BLUETOOTH: ", "COM6", "9600", "8", "1", "Even", "",
				"WIFI: ", "127.0.0.1", port.ToString(), "" }, File.ReadAllLines("cfg.txt"));
			Click("btnWiFi");
			Assert.Equal(TopMenu, Items());
		}

		Settings OpenSettings()
		{
			Click("btnHelpOptions");
			return Application.OpenForms.OfType<Settings>().Single();
		}

		static Control[] SettingsFields(Settings settings)
		{
			return (Control[])typeof(Settings).GetField("fields", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(settings);
		}

		static void SettingsClick(Settings settings, string button)
		{
			((Button)typeof(Settings).GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(settings)).PerformClick();
		}

		[Fact]
		public void ConnectViaTcpIp_ShowsThePrintersTopMenu()
		{
			Linked();
			Assert.Empty(messages);
			Assert.True(new[] { "btnLeft", "btnHome", "btnSelect", "btnRight" }.All(b => Field<Button>(b).Enabled));
			Assert.Equal(State.LINKED, form.gui_state);
		}

		[Fact]
		public void ConnectViaCable_ShowsThePrintersTopMenu()
		{
			Start();
			Link("ttyCable");
			Click("btnCable");
			Assert.Equal(TopMenu, Items());
		}

		[Fact]
		public void ConnectViaBluetooth_ShowsThePrintersTopMenu()
		{
			Start();
			Link("ttyBluetooth");
			Click("btnBluetooth");
			Assert.Equal(TopMenu, Items());
		}

		[Fact]
		public void Connect_UsesTheSerialSettingsOfTheChosenConnection()
		{
			Start();
			SetCfg(2, "9600", 3, "7", 4, "2", 5, "Odd", 9, "19200", 12, "Even");
			Link("ttyCable");
			Click("btnCable");
			System.IO.Ports.SerialPort serialPort = Field<System.IO.Ports.SerialPort>("serialPort");
			Assert.Equal(new object[] { Path.Combine(folder, "ttyCable"), 9600, 7, System.IO.Ports.StopBits.Two, System.IO.Ports.Parity.Odd },
				new object[] { serialPort.PortName, serialPort.BaudRate, serialPort.DataBits, serialPort.StopBits, serialPort.Parity });
			// While linked, this drops the cable link and returns to the connect panel instead of
			// closing the window.
			form.Close();
			Link("ttyBluetooth");
			Click("btnBluetooth");
			Assert.Equal(new object[] { Path.Combine(folder, "ttyBluetooth"), 19200, 8, System.IO.Ports.StopBits.One, System.IO.Ports.Parity.Even },
				new object[] { serialPort.PortName, serialPort.BaudRate, serialPort.DataBits, serialPort.StopBits, serialPort.Parity });
		}

		[Fact]
		public void Connect_ReportsWhatStopsIt()
		{
			Start();
			// A host name fails the address check, port 1 on loopback refuses the connection, and
			// no Link call made the Cable pty, so each click yields one message in that order.
			SetCfg(15, "printer.local");
			Click("btnWiFi");
			SetCfg(15, "127.0.0.1", 16, "1");
			Click("btnWiFi");
			Click("btnCable");
			Assert.Equal(new[] { "Invalid TCP/IP address",
				"Unable to contact printer at 127.0.0.1 (port 1). Please ensure you can PING this IP address. You can specify a different address or port by clicking 'Help and Options'.",
				"Unable to open " + Path.Combine(folder, "ttyCable") + ". You can specify a different port by clicking 'Help and Options'." }, messages);
			Assert.True(OnConnectPanel());
		}

		[Fact]
		public void TestPage_PrintsOverEachConnectionAndStaysOnTheConnectPanel()
		{
			Start();
			Click("btnWiFiTestPage");
			Eventually(() => printer.TestPages == 1);
			Link("ttyCable");
			Click("btnCableTestPage");
			Eventually(() => printer.TestPages == 2);
			Link("ttyBluetooth");
			Click("btnBluetoothTestPage");
			Eventually(() => printer.TestPages == 3);
			Assert.True(OnConnectPanel());
			Assert.Empty(messages);
		}

		[Fact]
		public void PrinterNotResponding_IsReportedOverTcpIpAndSerial()
		{
			// The printer reads everything and never answers, so both the TCP/IP and the serial
			// connect time out.
			printer.Silent = true;
			Start();
			Click("btnWiFi");
			Assert.True(OnConnectPanel());
			Link("ttyCable");
			Click("btnCable");
			Assert.True(OnConnectPanel());
			Assert.Equal(new[] { "Printer not responding.", "Printer not responding." }, messages);
		}

		// clicks as Click does, and fails if the program does not come back by itself within 10 s; then it ends a
		// hung read loop: a read that fails with the connect panel's state disconnects
		void ClickThatReturns(string button)
		{
			bool rescued = false;
			// Fires once after 10 s on a pool thread. Disposing it when Click returns cancels it
			// if it hasn't fired yet.
			using (new System.Threading.Timer(delegate { rescued = true; form.gui_state = State.CONNECT; form.TCP_stream.Close(); }, null, 10000, Timeout.Infinite))
				Click(button);
			Assert.False(rescued);
		}

		[Fact]
		public void PrinterStopsAnsweringOrHangsUpWhileLinked_BackOnTheConnectPanel()
		{
			Linked();
			// The Select request now gets no answer; later, HangsUp makes the printer close the
			// link at the next byte it reads.
			printer.Silent = true;
			Choose("Setup");
			ClickThatReturns("btnSelect");
			Assert.True(OnConnectPanel());
			printer.Silent = false;
			Click("btnWiFi");
			Assert.Equal(TopMenu, Items());
			printer.HangsUp = true;
			Choose("Setup");
			ClickThatReturns("btnSelect");
			Assert.True(OnConnectPanel());
			Assert.Empty(messages);
		}

		[Fact]
		public void OpenMenuItem_WithSelectOrEnterShowsItsSubmenu()
		{
			Linked();
			Choose("Setup");
			Click("btnSelect");
			Assert.Equal(new[] { "Darkness: 10", "File: PRINTER.CFG" }, Items());
			Click("btnHome");
			Choose("Setup");
			Key(Keys.Return);
			Assert.Equal(new[] { "Darkness: 10", "File: PRINTER.CFG" }, Items());
		}

		[Fact]
		public void MainMenu_ShowsTheTopMenuAgain()
		{
			Linked();
			Choose("Setup");
			Click("btnSelect");
			Click("btnHome");
			Assert.Equal(TopMenu, Items());
		}

		[Fact]
		public void ChangeValue_WithButtonsAndKeysChangesThatLineInPlace()
		{
			Linked();
			Choose("Setup");
			Click("btnSelect");
			Choose("Darkness: 10");
			Click("btnRight");
			Assert.Equal(new[] { "Darkness: 11", "File: PRINTER.CFG" }, Items());
			Key(Keys.Right);
			Key(Keys.Right);
			Click("btnLeft");
			Assert.Equal(new[] { "Darkness: 12", "File: PRINTER.CFG" }, Items());
			Key(Keys.Left);
			Assert.Equal(new[] { "Darkness: 11", "File: PRINTER.CFG" }, Items());
			Assert.Equal(11, printer.Darkness);
		}

		[Fact]
		public void EditText_OkOrEnterSendsCancelEscapeOrEmptySendNothing()
		{
			Linked();
			Choose("Setup");
			Click("btnSelect");
			// Each pair is a new file name and how the edit ends. Only A.CFG through OK and B.CFG
			// through Return are sent; Cancel, Escape and an empty OK change nothing.
			foreach (string[] edit in new[] { new[] { "A.CFG", "btnOK" }, new[] { "B.CFG", "Return" }, new[] { "C.CFG", "btnCancel" }, new[] { "D.CFG", "Escape" }, new[] { "", "btnOK" } })
			{
				// Item 1 is the file line, whose text changes after each accepted edit.
				Choose(Items()[1]);
				Click("btnSelect");
				Assert.Equal(State.EDIT, form.gui_state);
				Assert.True(Field<TextBox>("textBox").Visible && !Field<ListBox>("listLinked").Enabled);
				Field<TextBox>("textBox").Text = edit[0];
				if (edit[1].StartsWith("btn"))
					Click(edit[1]);
				else
					Key((Keys)Enum.Parse(typeof(Keys), edit[1]));
				Assert.Equal(State.LINKED, form.gui_state);
				Assert.False(Field<TextBox>("textBox").Visible);
				// After the first pass the name is A.CFG; from the second pass on it stays B.CFG.
				string expected = edit[0] == "A.CFG" ? "A.CFG" : "B.CFG";
				Assert.Equal(expected, printer.FileName);
				Assert.Equal(new[] { "Darkness: 10", "File: " + expected }, Items());
			}
		}

		[Fact]
		public void Title_FromThePrinterBecomesTheWindowsTitle()
		{
			Linked();
			// The title can be followed by NUL characters, so only the part before the first one
			// is compared.
			Assert.Equal("Stand-in Printer", form.Text.Split('\0')[0]);
			Choose("Setup");
			Click("btnSelect");
			Assert.Equal("Setup", form.Text.Split('\0')[0]);
		}

		[Fact]
		public void SaveToFile_WritesWhatThePrinterSendsAndRefusesANameThatIsNotAPlainFileName()
		{
			Linked();
			printer.Darkness = 13;
			Choose("Save settings to file");
			Click("btnSelect");
			Assert.Equal("DARKNESS=13\r\n", File.ReadAllText("PRINTER.CFG"));
			// ".." names a directory, so creating the file fails on the second save.
			printer.FileName = "..";
			Click("btnSelect");
			Assert.Equal(new[] { "Successfully saved PRINTER.CFG", "Error: GUI Unable to create new file." }, messages);
			Assert.Equal(TopMenu, Items());
		}

		[Fact]
		public void SendFile_SendsTheFilesBytesToThePrinter()
		{
			File.WriteAllText("PRINTER.CFG", "DARKNESS=17\r\n");
			Linked();
			Choose("Load settings from file");
			Click("btnSelect");
			Eventually(() => printer.Darkness == 17);
			Assert.True(OnConnectPanel());
			// No file of that name exists in the folder, so the program can't open it.
			printer.FileName = "NONE.CFG";
			Click("btnWiFi");
			Choose("Load settings from file");
			Click("btnSelect");
			Assert.True(OnConnectPanel());
			Assert.Equal(new[] { "Settings sent to printer.", "Error: Unable to open the file." }, messages);
		}

		[Fact]
		public void PrinterEndsTheSession_BackOnTheConnectPanel()
		{
			Linked();
			Choose("Exit");
			Click("btnSelect");
			Assert.True(OnConnectPanel());
		}

		[Fact]
		public void CloseWhileLinked_PrinterAnswersAndTheWindowStaysOpen()
		{
			Linked();
			// The first Close while linked is refused and returns to the connect panel; the second
			// closes and disposes the window.
			form.Close();
			Assert.True(OnConnectPanel());
			Assert.False(form.IsDisposed);
			form.Close();
			Assert.True(form.IsDisposed);
		}
	}
}

// Stand-in printer: a plain stand-in for the printer (a device) that Mobile Setup sets up. It listens on
// 127.0.0.1 and speaks the printer's side of the byte protocol that MainForm reads and writes, with a small
// menu of its own; its values are its own state. For Cable and Bluetooth, socat links a pty to its port.
// Start: mono StandInPrinter.exe [port, 9100 if not given] [--silent: reads everything, answers nothing]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Mobile_Setup.Stubs
{
	public class StandInPrinter
	{
		public int Darkness = 10;
		public string FileName = "PRINTER.CFG";
		public bool Silent;
		public bool HangsUp;		// closes the link at the next byte it reads
		public int TestPages;
		TcpListener listener;

		public static void Main(string[] args)
		{
			StandInPrinter printer = new StandInPrinter();
			printer.Silent = Array.IndexOf(args, "--silent") >= 0;
			int port = printer.Listen(args.Length > 0 && args[0] != "--silent" ? int.Parse(args[0]) : 9100);
			Console.WriteLine("Stand-in printer on 127.0.0.1 port " + port + (printer.Silent ? ", silent" : ""));
			Thread.Sleep(Timeout.Infinite);
		}

		// starts listening on the port, and returns it
		public int Listen(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread accepting = new Thread(() => {
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => { Serve(client.GetStream()); client.Close(); }) { IsBackground = true }.Start();
				}
			});
			accepting.IsBackground = true;
			accepting.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		string Item(string id)
		{
			switch (id)
			{
				case "01": return "Setup";
				case "02": return "Save settings to file";
				case "03": return "Load settings from file";
				case "04": return "Exit";
				case "11": return "Darkness: " + Darkness;
				case "12": return "File: " + FileName;
				default: return "?";
			}
		}

		string SettingsText()
		{
			return "DARKNESS=" + Darkness + "\r\n";
		}

		static void Send(Stream link, string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			link.Write(bytes, 0, bytes.Length);
		}

		void SendMenu(Stream link, string title, params string[] ids)
		{
			StringBuilder menu = new StringBuilder("\x05" + title + "\n\x0C");
			foreach (string id in ids)
				menu.Append("<" + id + ":" + Item(id) + "\n");
			Send(link, menu.Append('\x03').ToString());
		}

		void Serve(Stream link)
		{
			int escapes = 0;
			byte[] pending = null;		// a settings file waiting for the app's 0x06
			StringBuilder command = null;
			int b;
			while ((b = link.ReadByte()) >= 0)
			{
				if (Silent)
					continue;
				if (HangsUp)
					return;
				if (command != null)
				{
					if (b != '\n')
						command.Append((char)b);
					else if (!Run(link, command.ToString(), ref pending))
						return;
					else
						command = null;
				}
				else if (b == '<')
					command = new StringBuilder();
				else if (b == 0x0C && escapes >= 2)
					link.WriteByte(0x06);
				else if (b == 0x06 && pending != null)
				{
					link.Write(pending, 0, pending.Length);
					pending = null;
				}
				escapes = b == 27 ? escapes + 1 : 0;
			}
		}

		// runs one command, the text between '<' and '\n'; false when the link is done
		bool Run(Stream link, string command, ref byte[] pending)
		{
			string id = command.Length >= 2 ? command.Substring(0, 2) : command;
			string rest = command.Substring(id.Length);
			if (id == "G!")
				SendMenu(link, "Stand-in Printer", "01", "02", "03", "04");
			else if (id == "GE" || (id == "04" && rest == ""))
				link.WriteByte(0x04);
			else if (id == "CD")
				return false;
			else if (id == "C1")
			{
				TestPages++;
				Console.WriteLine("Test page: Stand-in Printer, Darkness " + Darkness + ", file " + FileName);
				return false;
			}
			else if (rest == "+" || rest == "-" || rest.StartsWith(":"))
			{
				if (id == "11" && rest.Length == 1)
					Darkness += rest == "+" ? 1 : -1;
				else if (id == "12" && rest.StartsWith(":"))
					FileName = rest.Substring(1);
				Send(link, "\x0B<" + id + ":" + Item(id) + "\n");
			}
			else if (id == "01")
				SendMenu(link, "Setup", "11", "12");
			else if (id == "02")
			{
				pending = Encoding.ASCII.GetBytes(SettingsText());
				Send(link, "\x0E" + FileName + "\n");
				link.Write(new byte[] { (byte)(pending.Length >> 24), (byte)(pending.Length >> 16), (byte)(pending.Length >> 8), (byte)pending.Length }, 0, 4);
			}
			else if (id == "03")
			{
				Send(link, "\x0F" + FileName + "\n");
				foreach (string line in new StreamReader(link, Encoding.ASCII).ReadToEnd().Split('\n'))
				{
					if (line.StartsWith("DARKNESS="))
						Darkness = int.Parse(line.Substring(9).Trim());
				}
				Console.WriteLine("Settings loaded from " + FileName + ": Darkness " + Darkness);
				return false;
			}
			else if (id == "12")
				link.WriteByte(0x07);
			else
				Send(link, "\x0B<" + id + ":" + Item(id) + "\n");
			return true;
		}
	}
}

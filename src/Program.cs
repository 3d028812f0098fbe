/*
 * Runs MainForm as the program's only window until it closes.
 */
using System;
using System.Windows.Forms;

namespace Mobile_Setup
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}

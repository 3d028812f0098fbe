// Stand-in for the Compact Framework's on-screen keyboard (Microsoft.WindowsCE.Forms.InputPanel),
// which MainForm shows and hides on Windows CE only; no registry serves it, and off Windows CE it does nothing.
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public bool Enabled { get; set; }
	}
}

namespace Mobile_Setup
{
	// what MainForm shows: the connect panel, a connection being made, the printer's menu, or the text box
	public enum State
	{
		CONNECT,
		CONNECTING,
		LINKED,
		EDIT
	}
}

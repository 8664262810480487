namespace MelvoVio.TrafficEdgeBusiness.UI
{
	/// <summary>
	/// The Windows message numbers the application listens for.
	/// </summary>
	public enum WindowMessage
	{
		SwitchActive = 0x0006,
		KillFocus = 0x0008,
		Close = 0x0010,
		WM_QUERYENDSESSION = 0x0011,
		WinIniChange = 0x001A,
		KeyDown = 0x0100,
		WM_COMMAND = 0x0111,
		HotKey = 0x0312,
		Custom = 0x0400
	}
}

namespace MelvoVio.TrafficEdgeBusiness.UI
{
	/// <summary>
	/// The main window as its child forms see it: they save the application's state through it
	/// and tell it when they hand back.
	/// </summary>
	public interface ISaveState
	{
		void SaveApplicationState();

		bool ReturnedFromChooser { set; }
	}
}

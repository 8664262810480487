namespace MelvoVio.TrafficEdgeBusiness.UI
{
	/// <summary>
	/// A handler of the window messages ApplicationEx passes on. Returning true stops the message.
	/// </summary>
	public interface IMessageFilter
	{
		bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m);
	}
}

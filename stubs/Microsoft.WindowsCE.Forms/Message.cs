// Stand-in for the phone platform's Microsoft.WindowsCE.Forms library, which exists only on
// Windows Mobile. It holds only what the project's files use: Message and its Msg.
namespace Microsoft.WindowsCE.Forms
{
	/// <summary>
	/// A window message, as handed to the project's message handlers.
	/// </summary>
	public struct Message
	{
		int msg;

		public int Msg
		{
			get { return msg; }
			set { msg = value; }
		}
	}
}

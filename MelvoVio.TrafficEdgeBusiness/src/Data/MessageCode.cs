/*
 * Holds message keys as enum members valued 0 through 8 in declaration order.
 */
namespace MelvoVio.TrafficEdgeBusiness.Data
{
	/// <summary>
	/// The messages TrafficEdgeMessage.GetMessage shows.
	/// </summary>
	public enum MessageCode
	{
		/// <summary>
		/// Inserting or reordering members here changes the numeric value of each later member.
		/// </summary>
		RegStatusRegistered,
		RegStatusTrial,
		RegStatusExpired,
		RegStatusNotRegistered,
		RegDescCode,
		RegDescWeb,
		RegDescEmail,
		RegDescRegistered,
		PreviousInstall
	}
}

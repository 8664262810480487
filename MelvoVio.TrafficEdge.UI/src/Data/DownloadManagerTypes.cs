/*
 * Defines the states a download moves through and the handler type that reports a state change
 * with an untyped argument.
 */
namespace MelvoVio.TrafficEdge.UI.Data
{
	#region Enums
	public enum DownloadState
	{
		Aborted,
		Connecting,
		Connected,
		Receiving,
		Finished,
		Error
	}
	#endregion
	#region Delegates
	public delegate void DownloadStateChangeEventHandler(DownloadState downloadState, object args);
	#endregion
}

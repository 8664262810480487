/*
 * Names the errors reported through TrafficEdgeException, whose GetErrorString turns a code into
 * the message Viewer shows.
 */
namespace MelvoVio.TrafficEdgeBusiness.Data
{
	/// <summary>
	/// The errors TrafficEdgeException reports.
	/// </summary>
	public enum ErrorCode
	{
		/// <summary>
		/// No values are given, so members number from 0 in order, and inserting one shifts every
		/// later number.
		/// </summary>
		UnknownError,
		ImageDownloadError,
		ImageDownloadErrorBrief,
		OutOfMemoryError,
		CityListDownloadError,
		CityListDownloadAborted,
		CameraLinkRefreshError,
		TrafficEdgeUpdateError,
		RegistrationError,
		RegEmailError,
		RefreshCameraError,
		Win32Error,
		Exception,
		RefreshSubscriptionsFailed,
		CheckVersionDateFailed,
		CheckUserFailed,
		RegisterUserFailed
	}
}

namespace MelvoVio.TrafficEdgeBusiness.Data
{
	/// <summary>
	/// The errors TrafficEdgeException reports. The TE numbers follow the order of the cases in
	/// TrafficEdgeException.GetErrorString, starting from UnknownError as TE0000.
	/// </summary>
	public enum ErrorCode
	{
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
		RegisterUserFailed,
		TE0004 = CityListDownloadError,
		TE0005 = CityListDownloadAborted,
		TE0006 = CameraLinkRefreshError
	}
}

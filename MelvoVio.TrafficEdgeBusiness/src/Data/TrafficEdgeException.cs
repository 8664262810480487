using System;
using MelvoVio.TrafficEdgeBusiness.Utility;

namespace MelvoVio.TrafficEdgeBusiness.Data
{
	/// <summary>
	/// This simple class represents any exception that occurs specifically for the Traffic Edge.
	/// </summary>
	public class TrafficEdgeException : Exception
	{
		/// <summary>
		/// This stays at the enum default when a string constructor is used.
		/// </summary>
		private ErrorCode errorCode;

		/// <summary>
		/// Set by the string constructors, whose text Message then returns.
		/// </summary>
		private bool hasDescription;

		/// <summary>
		/// getter to return the message
		/// </summary>
		public override string Message
		{
			// The text given to a string constructor is returned as it is; otherwise errorCode is
			// mapped through GetErrorString.
			get
			{
				return hasDescription ? base.Message : GetErrorString(errorCode);
			}
		}

		/// <summary>
		/// Create a generic TrafficEdgeException with an unknown processing error
		/// </summary>
		public TrafficEdgeException() 
		{
			this.errorCode = ErrorCode.UnknownError;
		}

		/// <summary>
		/// Create a TrafficEdgeException with the provided error message
		/// </summary>
		/// <param name="error">a string description of the error</param>
		public TrafficEdgeException(string error) : base(error)
		{
			this.hasDescription = true;
		}

		/// <summary>
		/// Create a TrafficEdgeException with the provided error message and innerException
		/// </summary>
		/// <param name="error">a string description of the error</param>
		/// <param name="exception">inner exception thrown from another object</param>
		public TrafficEdgeException(string error, Exception exception) : base(error, exception)
		{
			this.hasDescription = true;
		}

		/// <summary>
		/// Create a TrafficEdgeException for the given error code
		/// </summary>
		/// <param name="errorCode">the code of the error that occurred</param>
		public TrafficEdgeException(ErrorCode errorCode)
		{
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Returns the user message for an error code
		/// </summary>
		/// <param name="errorCode">the code of the error</param>
		/// <returns>the message to show to the user</returns>
		public static string GetErrorString(ErrorCode errorCode)
		{
			// UnknownError and any code without a case fall through to the generic message at the
			// end.
			switch (errorCode)
			{
				case ErrorCode.UnknownError:
					break;
				case ErrorCode.ImageDownloadError:
					return "The image is currently not available. Please try again later.";
				case ErrorCode.ImageDownloadErrorBrief:
					return "Could not refresh image.";
				case ErrorCode.OutOfMemoryError:
					// Config.ApplicationName is read every time the message is built. It is not
					// captured when the exception is created.
					return "The image is too large to display in "
						 + Config.ApplicationName
						 + " or your device has low memory. Would you like to open the image in PocketIE to display?";
				case ErrorCode.CityListDownloadError:
					return Config.ApplicationName + " server is unavailable. Could not refresh the city list.";
				case ErrorCode.CityListDownloadAborted:
					return "You cannot proceed until the city list is downloaded. Please select 'Retry' to try again.";
				case ErrorCode.CameraLinkRefreshError:
					return Config.ApplicationName + " server is unavailable. Could not synchronize My Cameras.";
				case ErrorCode.TrafficEdgeUpdateError:
					return Config.ApplicationName + " server is unavailable. Could not retrieve update information.";
				case ErrorCode.RegistrationError:
					return Config.ApplicationName + " server is unavailable. Could not register the software.";
				case ErrorCode.RegEmailError:
					return Config.ApplicationName + " server is unavailable. Could not send the e-mail.";
				case ErrorCode.RefreshCameraError:
					return "Please refresh your camera images to update the links or the image is currently not available for this URL";
				case ErrorCode.Win32Error:
					return Config.ApplicationName + " Error retrieving deviceID. Win32 Error .";
			}

			// Shared fallback for UnknownError and unlisted codes.
			return "An unexpected error occured. Operation could not be performed.";
		}
	}
}

/*
 * Defines the states a service call moves through, the kinds of call, and handler types for call
 * state changes and for invocations whose arguments come packed in one object array.
 */
using System.Web.Services.Protocols;

namespace MelvoVio.TrafficEdge.UI.Data
{
	#region Enums
	public enum CallState 
	{
		Connecting,
		Connected,
		Finished,
		Error,
		Aborted
	}
	public enum CallType 
	{
		/// <summary>
		/// As the zero value, None is what an unassigned CallType field holds.
		/// </summary>
		None,
		RefreshSubscriptions, 
		RefreshImages,
		CheckVersionDate,
		CheckUser,
		RegisterUserWithStatus 
	}
	#endregion
	#region Delegates
	public delegate void ServiceManagerStateChangeEventHandler(CallState state, object args);
	public delegate void MethodCallInvoker(object[] o);	
	#endregion
	
}

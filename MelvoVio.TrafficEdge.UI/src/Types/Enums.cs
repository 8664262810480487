/*
 * Each interval value is its name times 60000; for example, Five is 300000.
 */
namespace MelvoVio.TrafficEdge.UI.Types
{
	public enum AutoRefreshIntervals
	{
		None = 0,
		Off = -1,
		Five = 5*60*1000,
		Ten = 10*60*1000,
		Twenty = 20*60*1000,
		Thirty = 30*60*1000
	}
}

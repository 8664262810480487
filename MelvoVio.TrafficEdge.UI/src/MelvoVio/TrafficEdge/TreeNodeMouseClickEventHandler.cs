/*
 * Declares a handler type matching Windows Forms tree node mouse click events.
 */
using System.Windows.Forms;

namespace MelvoVio.TrafficEdge
{
	public delegate void TreeNodeMouseClickEventHandler(object sender, TreeNodeMouseClickEventArgs e);
}

using System.Windows.Forms;

namespace MelvoVio.TrafficEdge
{
	/// <summary>
	/// A tree view that raises NodeMouseClick, with the project's handler type, on each click on a
	/// node.
	/// </summary>
	public class ExtendedTreeView : TreeView
	{
		public new event TreeNodeMouseClickEventHandler NodeMouseClick;

		protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
		{
			base.OnNodeMouseClick(e);
			if (NodeMouseClick != null)
				NodeMouseClick(this, e);
		}
	}
}

using System.Collections.Generic;
using System.Windows.Forms;

using PH.DataTree;

namespace PH.UI
{
	/// <summary>
	/// Shows a data tree in a TreeView: one TreeNode for each DTreeNode below the root, drawn by
	/// its value.
	/// </summary>
	public class TreeViewController<T> where T : IToTreeNode
	{
		private TreeView m_view;
		private DTreeNode<T> m_root;
		private Dictionary<DTreeNode<T>, TreeNode> m_treeNodes = new Dictionary<DTreeNode<T>, TreeNode>();

		public TreeViewController(TreeView view, DTreeNode<T> root)
		{
			m_view = view;
			m_root = root;
		}

		/// <summary>
		/// The data node behind the TreeView's selection, null when none.
		/// </summary>
		public DTreeNode<T> SelectedNode
		{
			get { return GetDataNode(m_view.SelectedNode); }
		}

		public DTreeNode<T> GetDataNode(TreeNode node)
		{
			return node == null ? null : node.Tag as DTreeNode<T>;
		}

		/// <summary>
		/// Rebuilds all TreeNodes from the data tree.
		/// </summary>
		public void UpdateAllNodes()
		{
			m_view.BeginUpdate();
			m_view.Nodes.Clear();
			m_treeNodes.Clear();
			AddTreeNodes(m_view.Nodes, m_root.Nodes);
			m_view.EndUpdate();
		}

		/// <summary>
		/// Redraws the node's TreeNode from its value; with children, its descendants too.
		/// </summary>
		public void UpdateNode(DTreeNode<T> dataNode, bool children)
		{
			TreeNode node;
			if (!m_treeNodes.TryGetValue(dataNode, out node))
				return;

			dataNode.Value.UpdateTreeNode(node);

			if (children)
			{
				foreach (DTreeNode<T> child in dataNode.Nodes)
					UpdateNode(child, true);
			}
		}

		private void AddTreeNodes(TreeNodeCollection treeNodes, DTreeNodeCollection<T> dataNodes)
		{
			foreach (DTreeNode<T> dataNode in dataNodes)
			{
				TreeNode node = new TreeNode();
				node.Tag = dataNode;
				dataNode.Value.UpdateTreeNode(node);
				m_treeNodes[dataNode] = node;
				treeNodes.Add(node);

				AddTreeNodes(node.Nodes, dataNode.Nodes);
			}
		}
	}
}

using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PH.DataTree
{
	/// <summary>
	/// A value that can draw itself into a TreeNode.
	/// </summary>
	public interface IToTreeNode
	{
		void UpdateTreeNode(TreeNode node);
	}

	/// <summary>
	/// A node of a data tree: a value and its child nodes. The root is made without a value.
	/// </summary>
	public class DTreeNode<T>
	{
		private T m_value;
		private DTreeNodeCollection<T> m_nodes = new DTreeNodeCollection<T>();

		public DTreeNode()
		{
		}
		internal DTreeNode(T value)
		{
			m_value = value;
		}

		public T Value
		{
			get { return m_value; }
		}
		public DTreeNodeCollection<T> Nodes
		{
			get { return m_nodes; }
		}
	}

	public class DTreeNodeCollection<T> : IEnumerable<DTreeNode<T>>
	{
		private List<DTreeNode<T>> m_nodes = new List<DTreeNode<T>>();

		/// <summary>
		/// Appends a node for the value and returns it, so children can be added below it.
		/// </summary>
		public DTreeNode<T> Add(T value)
		{
			DTreeNode<T> node = new DTreeNode<T>(value);
			m_nodes.Add(node);
			return node;
		}
		public void Clear()
		{
			m_nodes.Clear();
		}

		public IEnumerator<DTreeNode<T>> GetEnumerator()
		{
			return m_nodes.GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

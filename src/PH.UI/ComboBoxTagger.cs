using System.Collections.Generic;
using System.Windows.Forms;

namespace PH.UI
{
	/// <summary>
	/// Keeps a tag for each text put into a ComboBox, in the same order as its items.
	/// </summary>
	public class ComboBoxTagger
	{
		private ComboBox m_box;
		private List<object> m_tags = new List<object>();

		public ComboBoxTagger(ComboBox box)
		{
			m_box = box;
		}

		public void Add(string text, object tag)
		{
			m_box.Items.Add(text);
			m_tags.Add(tag);
		}

		/// <summary>
		/// The tag of the selected entry, null when none.
		/// </summary>
		public object SelectedItem
		{
			get
			{
				int index = m_box.SelectedIndex;
				return index < 0 ? null : m_tags[index];
			}
		}
	}
}

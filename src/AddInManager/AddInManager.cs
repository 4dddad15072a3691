/*
 * Shows Visual Studio add-in registrations and registry-free add-in search paths from the registry
 * in a checkable tree, and lets the user switch add-ins on or off, edit LoadBehavior and
 * CommandPreload, open a node's registry location, and run devenv /ResetAddin. FormMain builds a
 * DTreeNode<IAddInInfo> data tree by asking each IAddInInfo for its children, and
 * TreeViewController mirrors that tree into tvAddIns. Checkbox, combo and link events call
 * IAddInInfo methods, and the registry-backed subclasses write the registry. The shared
 * m_internalEvent flag is raised whenever the form changes controls itself, so those changes are
 * not written back. AIIRegistered disables an add-in by moving its LoadBehavior number to a second
 * value name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Diagnostics;

using Microsoft.Win32;
using Win32Extras;

using PH.DataTree;
using PH.UI;

namespace AddInManager
{
	public class FormMain : Form
	{
		#region Data
		private IContainer components;
		private TreeView tvAddIns;
		private LinkLabel linkSelected;
		private Label label1;
		private ComboBox m_ddLoadBehavior;
		private CheckBox m_cbPreloadCommand;
		private Label m_lblLoadBehavior;
		private LinkLabel m_linkResetAddin2005;
		private Label m_lblResetAddin;
		private LinkLabel m_linkResetAddin2003;
		private LinkLabel m_linkResetAddin2002;

		private AddInRegistry m_addInReg = new AddInRegistry();

		/// <summary>
		/// Raised while the form itself changes the tree or the option controls. The check, combo
		/// and preload handlers return early while it is set, so only user actions reach the
		/// registry.
		/// </summary>
		bool m_internalEvent;

		/// <summary>
		/// Holds no value of its own; its Nodes collection holds the top-level entries, which
		/// RefreshTree clears and rebuilds.
		/// </summary>
		DTreeNode<IAddInInfo> m_items;		//root
		TreeViewController<IAddInInfo> m_treeController;

		ComboBoxTagger m_ddmapLoadBehavior;
		#endregion

		#region Construction / Destruction
		public FormMain()
		{
			InitializeComponent();

			//Data conatiners:
			m_items				= new DTreeNode<IAddInInfo>();
			// Created before RefreshTree runs, because RefreshTree fills m_items and then asks
			// this controller to draw it.
			m_treeController	= new TreeViewController<IAddInInfo>(tvAddIns, m_items);

			//Selection control options:
			m_ddmapLoadBehavior = new ComboBoxTagger(m_ddLoadBehavior);
			// Each text begins with its number because UpdateItemControls picks the entry with
			// FindString on the number's text. For example, 4 finds "4 - Load for /build". A value
			// with no entry, such as 3, gives index -1 and leaves the list with no selection.
			m_ddmapLoadBehavior.Add("0 - Don't load", 0);
			m_ddmapLoadBehavior.Add("1 - Load at Startup", 1);
			m_ddmapLoadBehavior.Add("4 - Load for /build", 4 );


			// Runs last because it needs the controller and the load-behavior entries to exist.
			RefreshTree();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
				components.Dispose();
			base.Dispose( disposing );
		}
		#endregion


		#region UI
		/// <summary>
		/// Each reset link's Tag holds the Visual Studio version key, such as "8.0", which
		/// linkResetAddin_LinkClicked appends to the registry path.
		/// </summary>
		private void InitializeComponent()
		{
			this.tvAddIns = new System.Windows.Forms.TreeView();
			this.linkSelected = new System.Windows.Forms.LinkLabel();
			this.label1 = new System.Windows.Forms.Label();
			this.m_ddLoadBehavior = new System.Windows.Forms.ComboBox();
			this.m_cbPreloadCommand = new System.Windows.Forms.CheckBox();
			this.m_lblLoadBehavior = new System.Windows.Forms.Label();
			this.m_linkResetAddin2005 = new System.Windows.Forms.LinkLabel();
			this.m_lblResetAddin = new System.Windows.Forms.Label();
			this.m_linkResetAddin2003 = new System.Windows.Forms.LinkLabel();
			this.m_linkResetAddin2002 = new System.Windows.Forms.LinkLabel();

			Button bnRefresh = new System.Windows.Forms.Button();

			this.SuspendLayout();

			bnRefresh.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
			bnRefresh.Location = new System.Drawing.Point(409, 390);
			bnRefresh.Name = "button1";
			bnRefresh.Size = new System.Drawing.Size(75, 23);
			bnRefresh.TabIndex = 2;
			bnRefresh.Text = "Refresh";
			bnRefresh.UseVisualStyleBackColor = true;
			bnRefresh.Click += new System.EventHandler(this.bnRefresh_Click);

			this.tvAddIns.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) 
						| AnchorStyles.Left) 
						| AnchorStyles.Right));
			this.tvAddIns.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tvAddIns.CheckBoxes = true;
			this.tvAddIns.HideSelection = false;
			this.tvAddIns.Location = new System.Drawing.Point(12, 12);
			this.tvAddIns.Name = "tvAddIns";
			this.tvAddIns.Size = new System.Drawing.Size(472, 338);
			this.tvAddIns.TabIndex = 0;
			this.tvAddIns.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvAddIns_AfterCheck);
			this.tvAddIns.AfterSelect += new TreeViewEventHandler(this.tvAddIns_AfterSelect);

			this.linkSelected.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.linkSelected.Name = "linkSelected";
			this.linkSelected.Location = new System.Drawing.Point(12, 353);
			this.linkSelected.Size = new System.Drawing.Size(52, 21);
			this.linkSelected.TabIndex = 1;
			this.linkSelected.TabStop = true;
			this.linkSelected.Text = "Explore";
			this.linkSelected.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkSelected_LinkClicked);

			this.label1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left))); 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(88, 353);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(295, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "(for registry keys, select \"AddInManager Last\" from Favorites)";
			// m_ddLoadBehavior
			this.m_ddLoadBehavior.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_ddLoadBehavior.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.m_ddLoadBehavior.FormattingEnabled = true;
			this.m_ddLoadBehavior.Location = new System.Drawing.Point(91, 392);
			this.m_ddLoadBehavior.Name = "m_ddLoadBehavior";
			this.m_ddLoadBehavior.Size = new System.Drawing.Size(121, 21);
			this.m_ddLoadBehavior.TabIndex = 4;
			this.m_ddLoadBehavior.SelectedIndexChanged += new System.EventHandler(this.m_ddLoadBehavior_SelectedIndexChanged);
			// m_cbPreloadCommand
			this.m_cbPreloadCommand.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_cbPreloadCommand.AutoSize = true;
			this.m_cbPreloadCommand.Location = new System.Drawing.Point(230, 395);
			this.m_cbPreloadCommand.Name = "m_cbPreloadCommand";
			this.m_cbPreloadCommand.Size = new System.Drawing.Size(109, 17);
			this.m_cbPreloadCommand.TabIndex = 5;
			this.m_cbPreloadCommand.Text = "PreloadCommand";
			this.m_cbPreloadCommand.UseVisualStyleBackColor = true;
			this.m_cbPreloadCommand.CheckedChanged += new System.EventHandler(this.m_cbPreloadCommand_CheckedChanged);
			// m_lblLoadBehavior
			this.m_lblLoadBehavior.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_lblLoadBehavior.AutoSize = true;
			this.m_lblLoadBehavior.Location = new System.Drawing.Point(12, 395);
			this.m_lblLoadBehavior.Name = "m_lblLoadBehavior";
			this.m_lblLoadBehavior.Size = new System.Drawing.Size(76, 13);
			this.m_lblLoadBehavior.TabIndex = 6;
			this.m_lblLoadBehavior.Text = "LoadBehavior:";
			// m_linkResetAddin2005
			this.m_linkResetAddin2005.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_linkResetAddin2005.Location = new System.Drawing.Point(88, 372);
			this.m_linkResetAddin2005.Name = "m_linkResetAddin2005";
			this.m_linkResetAddin2005.Size = new System.Drawing.Size(62, 17);
			this.m_linkResetAddin2005.TabIndex = 1;
			this.m_linkResetAddin2005.TabStop = true;
			this.m_linkResetAddin2005.Tag = "8.0";
			this.m_linkResetAddin2005.Text = "VS 2005";
			this.m_linkResetAddin2005.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkResetAddin_LinkClicked);
			// m_lblResetAddin
			this.m_lblResetAddin.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_lblResetAddin.AutoSize = true;
			this.m_lblResetAddin.Location = new System.Drawing.Point(12, 374);
			this.m_lblResetAddin.Name = "m_lblResetAddin";
			this.m_lblResetAddin.Size = new System.Drawing.Size(65, 13);
			this.m_lblResetAddin.TabIndex = 7;
			this.m_lblResetAddin.Text = "ResetAddin:";
			// m_linkResetAddin2003
			this.m_linkResetAddin2003.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_linkResetAddin2003.Location = new System.Drawing.Point(168, 372);
			this.m_linkResetAddin2003.Name = "m_linkResetAddin2003";
			this.m_linkResetAddin2003.Size = new System.Drawing.Size(65, 15);
			this.m_linkResetAddin2003.TabIndex = 1;
			this.m_linkResetAddin2003.TabStop = true;
			this.m_linkResetAddin2003.Tag = "7.1";
			this.m_linkResetAddin2003.Text = "VS 2003";
			this.m_linkResetAddin2003.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkResetAddin_LinkClicked);
			// m_linkResetAddin2002
			this.m_linkResetAddin2002.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.m_linkResetAddin2002.Location = new System.Drawing.Point(239, 372);
			this.m_linkResetAddin2002.Name = "m_linkResetAddin2002";
			this.m_linkResetAddin2002.Size = new System.Drawing.Size(65, 15);
			this.m_linkResetAddin2002.TabIndex = 1;
			this.m_linkResetAddin2002.TabStop = true;
			this.m_linkResetAddin2002.Tag = "7.0";
			this.m_linkResetAddin2002.Text = "VS 2002";
			this.m_linkResetAddin2002.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkResetAddin_LinkClicked);
			// FormMain
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(496, 425);
			this.Controls.Add(this.m_lblResetAddin);
			this.Controls.Add(this.m_lblLoadBehavior);
			this.Controls.Add(this.m_cbPreloadCommand);
			this.Controls.Add(this.m_ddLoadBehavior);
			this.Controls.Add(this.label1);
			this.Controls.Add(bnRefresh);
			this.Controls.Add(this.m_linkResetAddin2002);
			this.Controls.Add(this.m_linkResetAddin2003);
			this.Controls.Add(this.m_linkResetAddin2005);
			this.Controls.Add(this.linkSelected);
			this.Controls.Add(this.tvAddIns);
			this.Name = "FormMain";
			this.Text = "Mother Of AddIns";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion


		#region Event Handlers
		private void bnRefresh_Click(object sender, EventArgs e)
		{
			RefreshTree();
		}
		private void linkSelected_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			DTreeNode<IAddInInfo> dValue = m_treeController.SelectedNode;

			if (dValue != null)
				dValue.Value.Explore();
		}
		/// <summary>
		/// The flag is raised before Activate and UpdateNode, so the check change that the redraw
		/// itself makes does not run this handler again.
		/// </summary>
		private void tvAddIns_AfterCheck(object sender, TreeViewEventArgs e)
		{
			if (m_internalEvent)
				return;

			try
			{
				m_internalEvent = true;

				DTreeNode<IAddInInfo> dValue = m_treeController.GetDataNode(e.Node);

				if (dValue != null)
				{
					dValue.Value.Activate(e.Node.Checked);

					m_treeController.UpdateNode(dValue, false);

					UpdateItemControls();
				}
			}

			finally
			{
				m_internalEvent = false;
			}
		}
		private void tvAddIns_AfterSelect(object sender, TreeViewEventArgs e)
		{
			UpdateItemControls();
		}
		/// <summary>
		/// Passing null for preload leaves CommandPreload untouched and writes only the chosen load
		/// behavior.
		/// </summary>
		private void m_ddLoadBehavior_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (m_internalEvent)
				return;

			DTreeNode<IAddInInfo> dValue = m_treeController.SelectedNode;

			if (dValue != null)
			{
				object loadBehaviour = m_ddmapLoadBehavior.SelectedItem;
				if (loadBehaviour != null)
				{
					int lbi = Convert.ToInt32(loadBehaviour);

					dValue.Value.SetAddinOptions(null, lbi);

					// 0 unchecks an enabled extension and any other value checks it again; the
					// flag keeps the redraw's AfterCheck from writing to the registry.
					m_internalEvent = true;
					m_treeController.UpdateNode(dValue, false);
					m_internalEvent = false;

					UpdateItemControls();
				}
			}
		}
		private void m_cbPreloadCommand_CheckedChanged(object sender, EventArgs e)
		{
			if (m_internalEvent)
				return;

			DTreeNode<IAddInInfo> dValue = m_treeController.SelectedNode;

			if (dValue != null)
			{
				// A null load behavior leaves the stored LoadBehavior unchanged.
				dValue.Value.SetAddinOptions(m_cbPreloadCommand.Checked, null);

				UpdateItemControls();
			}
		}
		/// <summary>
		/// Looks up that version's InstallDir under HKLM and starts devenv.exe with /ResetAddin and
		/// the selected add-in's name. It returns silently if the version key or InstallDir is
		/// missing.
		/// </summary>
		private void linkResetAddin_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			DTreeNode<IAddInInfo> dValue = m_treeController.SelectedNode;

			if (dValue == null)
				return;

			bool preload;
			int loadBehavior;
			string addinFullName;
			// Only addinFullName is used here. For AIIRegistered it is the registry subkey name.
			dValue.Value.GetAddinOptions(out preload, out loadBehavior, out addinFullName);

			string vsVersion = (sender as LinkLabel).Tag as string;

			RegistryKey hklm = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\VisualStudio\" + vsVersion);
			if (hklm == null)
				return;

			string localInstallDir = hklm.GetValue("InstallDir") as string;
			hklm.Close();

			if (string.IsNullOrEmpty(localInstallDir))
				return;

			localInstallDir = System.IO.Path.Combine(localInstallDir, "devenv.exe");

			// Quotes are removed so the name cannot end the quoted argument early. For example,
			// My"AddIn becomes MyAddIn.
			string safeName = (addinFullName ?? string.Empty).Replace("\"", string.Empty);
			Process.Start(localInstallDir, "/ResetAddin \"" + safeName + "\"");
		}
		#endregion


		#region Misc
		/// <summary>
		/// Rebuilds the tree in a fixed order: the 8.0 LookInFolders search paths for machine and
		/// then user, followed by the Addins keys for 8.0, 7.1 and 7.0, each listed user first,
		/// then machine. The finally block clears the flag and refreshes the option controls even
		/// if a registry read throws.
		/// </summary>
		private void RefreshTree()
		{
			try
			{
				m_internalEvent = true;

				m_items.Nodes.Clear();
				AddDataNode(m_items.Nodes, new AIIRegistryFreeSearchPathKey("RegistryFree Search Paths (Local Machine)", @"Software\Microsoft\VisualStudio\8.0\AutomationOptions\LookInFolders", Registry.LocalMachine));
				AddDataNode(m_items.Nodes, new AIIRegistryFreeSearchPathKey("RegistryFree Search Paths (Current User)", @"Software\Microsoft\VisualStudio\8.0\AutomationOptions\LookInFolders", Registry.CurrentUser));
				AddDataNode(m_items.Nodes, new AIIRegisteredHive("VS 2005 Registry (Current User)", Registry.CurrentUser, @"Software\Microsoft\VisualStudio\8.0\Addins"));
				AddDataNode(m_items.Nodes, new AIIRegisteredHive("VS 2005 Registry (Local Machine)", Registry.LocalMachine, @"Software\Microsoft\VisualStudio\8.0\Addins"));
				AddDataNode(m_items.Nodes, new AIIRegisteredHive("VS 2003 Registry (Current User)", Registry.CurrentUser, @"Software\Microsoft\VisualStudio\7.1\Addins"));
				AddDataNode(m_items.Nodes, new AIIRegisteredHive("VS 2003 Registry (Local Machine)", Registry.LocalMachine, @"Software\Microsoft\VisualStudio\7.1\Addins"));
				AddDataNode(m_items.Nodes, new AIIRegisteredHive("VS 2002 Registry (Current User)", Registry.CurrentUser, @"Software\Microsoft\VisualStudio\7.0\Addins"));
				AddDataNode(m_items.Nodes, new AIIRegisteredHive("VS 2002 Registry (Local Machine)", Registry.LocalMachine, @"Software\Microsoft\VisualStudio\7.0\Addins"));

				m_treeController.UpdateAllNodes();
				tvAddIns.ExpandAll();
			}
			finally
			{
				m_internalEvent = false;
				UpdateItemControls();
			}
		}
		/// <summary>
		/// Adds the node, then recurses depth-first into its children. A null result from
		/// GetChildren makes the node a leaf.
		/// </summary>
		private void AddDataNode(DTreeNodeCollection<IAddInInfo> dtn, IAddInInfo aii)
		{
			DTreeNode<IAddInInfo> node = dtn.Add(aii);
			IEnumerable<IAddInInfo> children = aii.GetChildren();

			if (children != null)
			{
				foreach (IAddInInfo child in children)
					AddDataNode(node.Nodes, child);
			}
		}
		/// <summary>
		/// With no selection nothing changes, so the controls keep their last visibility and
		/// values. Otherwise the option controls and reset links are shown only when
		/// GetAddinOptions returns true. The flag stops the Checked and SelectedIndex assignments
		/// from writing to the registry.
		/// </summary>
		private void UpdateItemControls()
		{
			DTreeNode<IAddInInfo> dValue = m_treeController.SelectedNode;

			if (dValue != null)
			{
				try
				{
					m_internalEvent = true;
					int loadBehavior = 0;
					bool preload = false;
					string addinFullName;

					bool bOptionsPresent = dValue.Value.GetAddinOptions(out preload, out loadBehavior, out addinFullName);

					m_lblLoadBehavior.Visible = m_ddLoadBehavior.Visible = m_cbPreloadCommand.Visible = bOptionsPresent;
					m_lblResetAddin.Visible = bOptionsPresent;
					m_linkResetAddin2005.Visible = bOptionsPresent;
					m_linkResetAddin2003.Visible = bOptionsPresent;
					m_linkResetAddin2002.Visible = bOptionsPresent;
					m_cbPreloadCommand.Checked = preload;
					m_ddLoadBehavior.SelectedIndex = m_ddLoadBehavior.FindString(Convert.ToString(loadBehavior));
				}
				finally
				{
					m_internalEvent = false;
				}
			}
		}
		#endregion
	}

	//Tree Nodes
	#region AddInInfo
	public class AddInInfoImpl : IAddInInfo, IToTreeNode
	{
		/// <summary>
		/// Supplies a fixed text and check state. Explore, Activate and SetAddinOptions do nothing
		/// here, and GetAddinOptions returns false, which hides the option controls for nodes that
		/// do not override it.
		/// </summary>
		protected string m_text;
		protected bool m_active;

		public AddInInfoImpl(string text, bool active)
		{
			m_text = text;
			m_active = active;
		}

		public virtual string Text
		{
			get { return m_text; }
		}
		public virtual bool Active
		{
			get { return m_active; }
		}
		public virtual void Explore()
		{
		}

		public virtual void Activate(bool on)
		{
		}
		public virtual IEnumerable<IAddInInfo> GetChildren()
		{
			return null;
		}
		public virtual bool GetAddinOptions(out bool preload, out int loadBehavior, out string addinFullName)
		{
			preload = false;
			loadBehavior = 0;
			addinFullName = string.Empty;

			return false;
		}

		public virtual void SetAddinOptions(bool? preload, int? loadBehavior)
		{
		}

		//IToTreeNode
		void IToTreeNode.UpdateTreeNode(TreeNode node)
		{
			// Active is virtual, so AIIRegistered nodes show the state read from the registry
			// rather than the stored flag.
			node.Text = Text;
			node.Checked = Active;
		}
	}
	#endregion

	#region AIIRegistryFreeSearchPathKey
	/// <summary>
	/// Group node for one LookInFolders key. Its value names become enabled children, and value
	/// names under the DisabledByAddInMgr subkey become disabled children. It does not override
	/// Activate, so checking it writes nothing.
	/// </summary>
	public class AIIRegistryFreeSearchPathKey : AddInInfoImpl
	{
		private string m_regPath;
		private RegistryKey m_hive;

		internal string RegPath
		{
			get { return m_regPath; }
		}
		internal string RegPathDisabledSubKey
		{
			get { return "DisabledByAddInMgr"; }
		}
		internal RegistryKey Hive
		{
			get { return m_hive; }
		}

		public AIIRegistryFreeSearchPathKey(string title, string regPath, RegistryKey hive)
			: base(title, true)
		{
			m_regPath = regPath;
			m_hive = hive;
		}

		public override void Explore()
		{
			AddInRegistry.ExploreRegistry( m_regPath, m_hive );
		}

		/// <summary>
		/// Returns null when the key is absent. Enabled entries come first, then disabled ones. For
		/// example, 2 values and 1 disabled value give an array of 3, with the disabled entry at
		/// index 2.
		/// </summary>
		public override IEnumerable<IAddInInfo> GetChildren()
		{
			using (RegistryKey key = m_hive.OpenSubKey(m_regPath))
			{
				if (key == null)
					return null;

				string[] regoptions = key.GetValueNames();
				regoptions = AddInRegistry.RemoveEmptyStrings(regoptions);

				string[] disabledOptions = new string[0];
				using (RegistryKey subkey = key.OpenSubKey(RegPathDisabledSubKey))
				{
					if (subkey != null)
					{
						disabledOptions = subkey.GetValueNames();
						disabledOptions = AddInRegistry.RemoveEmptyStrings(disabledOptions);
					}
				}

				IAddInInfo[] items = new IAddInInfo[regoptions.Length + disabledOptions.Length];

				for (int i = 0; i < regoptions.Length; ++i)
					items[i] = new AIIRegistryFreeSearchPath(this, regoptions[i], true);

				for (int i = 0; i < disabledOptions.Length; ++i)
					items[i + regoptions.Length] = new AIIRegistryFreeSearchPath(this, disabledOptions[i], false);

				return items;
			}
		}
	}
	#endregion

	#region AIIRegistered
	/// <summary>
	/// One add-in subkey. It counts as enabled when LoadBehavior exists and is nonzero. When
	/// disabled, its number is kept in LoadBehavior_DisabledByAddinManager so enabling can restore
	/// it.
	/// </summary>
	public class AIIRegistered : AddInInfoImpl
	{
		static string enabledValue = "LoadBehavior";
		static string disabledValue = "LoadBehavior_DisabledByAddinManager";

		private RegistryKey m_rootKey;
		private RegistryKey m_baseKeyR;
		private RegistryKey m_baseKeyW;
		private string m_fullPath;
		private string m_fullClassName;

		// Constructor. "regBasePath" is reg path (short), "regName" is the CommandName:

		public AIIRegistered(RegistryKey rootKey, string regBasePath, string regName)
			: base(regName, false)
		{
			m_fullClassName = regName;
			m_rootKey = rootKey;
			m_fullPath = System.IO.Path.Combine(regBasePath, regName);
			// Either handle is null when the subkey cannot be opened. With a null write handle,
			// Activate and SetAddinOptions do nothing.
			m_baseKeyR = rootKey.OpenSubKey(m_fullPath, false);
			m_baseKeyW = rootKey.OpenSubKey(m_fullPath, true);

			if (m_baseKeyR != null)
			{
				// A non-empty FriendlyName replaces the subkey name as the display text.
				// m_fullClassName keeps the subkey name.
				string friendlyName = m_baseKeyR.GetValue("FriendlyName") as string;
				if (!string.IsNullOrEmpty(friendlyName))
					m_text = friendlyName;

				m_active = Active;
			}
		}

		public override bool Active
		{
			get
			{
				// A missing value converts to 0, so an add-in without LoadBehavior counts as
				// inactive.
				object addinLoadBehaviour = m_baseKeyR.GetValue(enabledValue);
				int loadBehaviour = Convert.ToInt32(addinLoadBehaviour);

				return loadBehaviour != 0;
			}
		}

		public override void Activate(bool on)
		{
			if (m_baseKeyW != null)
			{
				if (on)
				{
					// Restores the saved number, using 1 when it is missing or 0. For example, a
					// saved 4 becomes LoadBehavior 4 and the saved value is deleted.
					object prevValue = m_baseKeyW.GetValue(disabledValue);
					int lastEnabledLoadBehaviour = Convert.ToInt32(prevValue);//default

					if (lastEnabledLoadBehaviour == 0)	// This is almost bulletproof.
						lastEnabledLoadBehaviour = 1;	// Otherwise we need to store options in another location, perhaps HK_LM.

					m_baseKeyW.SetValue(enabledValue, lastEnabledLoadBehaviour, RegistryValueKind.DWord);
					m_baseKeyW.DeleteValue(disabledValue, false);
				}
				else
				{
					// A missing LoadBehavior is saved as 0, which enabling later turns into 1.
					object addinLoadBehaviour = m_baseKeyW.GetValue(enabledValue);
					int lastActiveLoadBehaviour = Convert.ToInt32(addinLoadBehaviour);

					m_baseKeyW.SetValue(disabledValue, lastActiveLoadBehaviour, RegistryValueKind.DWord);
					m_baseKeyW.DeleteValue(enabledValue);
				}
			}
		}
		public override void Explore()
		{
			AddInRegistry.ExploreRegistry(m_fullPath, m_rootKey);
		}
		/// <summary>
		/// Reads LoadBehavior and falls back to the disabled value, so a disabled add-in still
		/// shows its stored number. It returns true whenever the key was opened, with missing
		/// values read as 0.
		/// </summary>
		public override bool GetAddinOptions(out bool preload, out int loadBehavior, out string addinFullName)
		{
			preload = false;
			loadBehavior = 0;
			addinFullName = m_fullClassName;

			if (m_baseKeyR != null)
			{
				preload = Convert.ToInt32(m_baseKeyR.GetValue("CommandPreload")) != 0;

				object value = m_baseKeyR.GetValue(enabledValue);
				if (value == null)
					value = m_baseKeyR.GetValue(disabledValue);

				loadBehavior = Convert.ToInt32(value);
			
				return true;
			}

			return false;
		}
		/// <summary>
		/// Either argument may be null to leave that setting as it is.
		/// </summary>
		public override void SetAddinOptions(bool? preload, int? loadBehavior)
		{
			if (m_baseKeyW != null)
			{
				if (preload != null)
					m_baseKeyW.SetValue("CommandPreload", preload.Value ? 1 : 0, RegistryValueKind.DWord);

				if (loadBehavior != null)
				{
					// Writes to whichever value name currently holds the state, so a disabled
					// extension stays disabled; 0 in LoadBehavior still shows as unchecked.
					if (m_baseKeyW.GetValue(enabledValue) != null)
						m_baseKeyW.SetValue(enabledValue, loadBehavior, RegistryValueKind.DWord);
					else
						m_baseKeyW.SetValue(disabledValue, loadBehavior, RegistryValueKind.DWord);
				}
			}
		}
	}
	#endregion

	#region AIIRegisteredHive
	public class AIIRegisteredHive : AddInInfoImpl
	{
		private RegistryKey m_rootKey;
		private string m_regBasePath;	// eg "Software\Microsoft\VisualStudio\7.1\Addins"

		public AIIRegisteredHive(string title, RegistryKey rootKey, string regBasePath)
			: base(title, true)
		{
			m_rootKey = rootKey;
			m_regBasePath = regBasePath;
		}

		/// <summary>
		/// Builds one AIIRegistered per subkey, each opening its own handles, and returns null when
		/// the Addins key does not exist. The read key is closed once the children are built.
		/// </summary>
		public override IEnumerable<IAddInInfo> GetChildren()
		{
			AIIRegistered[] aii = null;
			RegistryKey baseKeyR = m_rootKey.OpenSubKey(m_regBasePath);

			if (baseKeyR != null)
			{
				string[] subkeys = baseKeyR.GetSubKeyNames();

				aii = new AIIRegistered[subkeys.Length];
				for (int i = 0; i < subkeys.Length; ++i)
					aii[i] = new AIIRegistered(m_rootKey, m_regBasePath, subkeys[i]);
				baseKeyR.Close();
			}

			return aii;
		}
		public override void Explore()
		{
			// Opens the Addins key itself, not a single add-in's subkey.
			AddInRegistry.ExploreRegistry(m_regBasePath, m_rootKey);
		}
	}
	#endregion
}

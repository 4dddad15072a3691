/*
 * These xUnit tests drive FormMain through its own controls and then check what it changed in the
 * registry store, the search folder and the log. The constructor clears the HKCU and HKLM Software
 * trees and the log, writes two .addin files, registers two extensions and registers the search
 * folder. Each test then calls Start and works the form by setting tree node check states,
 * selecting nodes, changing option controls or raising link clicks. Programs the form starts are
 * found first in the stubs folder, and the tests expect the log to hold the started command line.
 * Parallel runs are turned off because every test shares the same registry stores, log file and
 * process environment.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddInManager.Tests
{
	/// <summary>
	/// Drives FormMain through its own controls, against a registry store, a search folder and the
	/// stand-ins' log in a temporary directory.
	/// </summary>
	public class FormMainTests : IDisposable
	{
		/// <summary>
		/// Each subkey here is a registered extension, shown under its FriendlyName value or,
		/// without one, under its key name.
		/// </summary>
		const string AddinsPath = @"Software\Microsoft\VisualStudio\8.0\Addins";
		const string FoldersPath = @"Software\Microsoft\VisualStudio\8.0\AutomationOptions\LookInFolders";
		/// <summary>
		/// When an extension is unchecked, its LoadBehavior value is kept under this name.
		/// </summary>
		const string Disabled = "LoadBehavior_DisabledByAddinManager";
		/// <summary>
		/// Default namespace of .addin XML, so queries must bind a prefix to it.
		/// </summary>
		const string Namespace = "http://schemas.microsoft.com/AutomationExtensibility";

		// HOME and MONO_REGISTRY_PATH, the registry stores, are set by test.runsettings.
		static readonly string s_temp = Environment.GetEnvironmentVariable("HOME");
		static readonly string s_log = Path.Combine(s_temp, "stubs.log");
		static readonly string s_stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

		string m_folder;
		FormMain m_form;

		static FormMainTests()
		{
			// Each test empties the stores: never the user's own.
			if (s_temp != "/tmp/AddInManager.Tests")
				throw new InvalidOperationException("Run the tests with test.runsettings");
			// Processes the form starts inherit this variable and so learn where to write the log.
			Environment.SetEnvironmentVariable("ADDINMANAGER_STUB_LOG", s_log);
			// Prepending the stubs folder means its explorer.exe and regedit.exe are found before
			// any others on PATH.
			Environment.SetEnvironmentVariable("PATH", s_stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		}

		public FormMainTests()
		{
			// Passing false keeps a first run without a Software key from throwing.
			Registry.CurrentUser.DeleteSubKeyTree("Software", false);
			Registry.LocalMachine.DeleteSubKeyTree("Software", false);
			// ReadLog returns as soon as the file exists, so a log left over from an earlier test
			// would be read in place of the new one.
			File.Delete(s_log);

			m_folder = Path.Combine(s_temp, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_folder);
			// x.addin is enabled with LoadBehavior 1 and CommandPreload 1; the ".disabled" suffix
			// marks y as unchecked, and its node shows "y.addin".
			WriteAddin("x.addin", "X.Connect", 1, 1);
			WriteAddin("y.addin.disabled", "Y.Connect", 1, 0);

			// Integers are stored as DWORD values; LoadBehavior 0 leaves off.connect unchecked.
			SetValues(AddinsPath + @"\my.connect", "FriendlyName", "My Add-in", "LoadBehavior", 4, "CommandPreload", 0);
			SetValues(AddinsPath + @"\off.connect", "LoadBehavior", 0);
			// The folder path is the value name, with empty data.
			SetValues(FoldersPath, m_folder, "");
		}

		public void Dispose()
		{
			// Only tests that called Start have a form; the registry is left for the next
			// constructor to clear.
			if (m_form != null)
				m_form.Dispose();
			Directory.Delete(m_folder, true);
		}

		#region Jobs
		[Fact]
		public void Start_ListsRegisteredExtensionsAndSearchFolderFiles()
		{
			Start();

			Assert.True(Node("My Add-in").Checked);
			Assert.False(Node("off.connect").Checked);
			Assert.True(Node(m_folder).Checked);
			Assert.True(Node("x").Checked);
			Assert.False(Node("y.addin").Checked);
		}

		[Fact]
		public void Refresh_ShowsEntryWrittenAfterStart()
		{
			Start();
			SetValues(AddinsPath + @"\new.connect", "FriendlyName", "New Add-in", "LoadBehavior", 1);
			// The tree is built once at start, so a later key is not shown until a refresh.
			Assert.Null(Node("New Add-in"));

			Control<Button>("button1").PerformClick();

			Assert.True(Node("New Add-in").Checked);
		}

		[Fact]
		public void CheckRegisteredExtension_MovesLoadBehaviorAndBack()
		{
			Start();

			// Unchecking keeps the value 4 but moves it from LoadBehavior to the disabled name.
			Node("My Add-in").Checked = false;
			Assert.Null(Value(AddinsPath + @"\my.connect", "LoadBehavior"));
			Assert.Equal(4, Value(AddinsPath + @"\my.connect", Disabled));

			Node("My Add-in").Checked = true;
			Assert.Equal(4, Value(AddinsPath + @"\my.connect", "LoadBehavior"));
			Assert.Null(Value(AddinsPath + @"\my.connect", Disabled));

			// A saved 0, or none, comes back as 1 (load at startup).
			Node("off.connect").Checked = true;
			Assert.Equal(1, Value(AddinsPath + @"\off.connect", "LoadBehavior"));
			Assert.True(Node("off.connect").Checked);
		}

		[Fact]
		public void CheckSearchFolder_MovesValueIntoDisabledSubKeyAndBack()
		{
			Start();

			// The folder's value moves into a DisabledByAddInMgr subkey and returns on check.
			Node(m_folder).Checked = false;
			Assert.Null(Value(FoldersPath, m_folder));
			Assert.Equal("", Value(FoldersPath + @"\DisabledByAddInMgr", m_folder));

			Node(m_folder).Checked = true;
			Assert.Equal("", Value(FoldersPath, m_folder));
			Assert.Null(Value(FoldersPath + @"\DisabledByAddInMgr", m_folder));
		}

		[Fact]
		public void CheckAddinFile_RenamesItAndBack()
		{
			Start();

			// Disabling a file appends ".disabled"; checking it strips the suffix again.
			Node("x").Checked = false;
			Assert.False(File.Exists(Path.Combine(m_folder, "x.addin")));
			Assert.True(File.Exists(Path.Combine(m_folder, "x.addin.disabled")));

			Node("y.addin").Checked = true;
			Assert.True(File.Exists(Path.Combine(m_folder, "y.addin")));

			Node("x").Checked = true;
			Assert.True(File.Exists(Path.Combine(m_folder, "x.addin")));
			Assert.False(File.Exists(Path.Combine(m_folder, "x.addin.disabled")));
		}

		[Fact]
		public void Select_ShowsOptionsOfExtensionsAndHidesThemElsewhere()
		{
			Start();
			ComboBox loadBehavior = Control<ComboBox>("m_ddLoadBehavior");
			CheckBox preload = Control<CheckBox>("m_cbPreloadCommand");

			Select("My Add-in");
			Assert.True(loadBehavior.Visible);
			// For a file, the options shown come from its XML: LoadBehavior 1 and CommandPreload
			// 1.
			Assert.Equal("4 - Load for /build", loadBehavior.Text);
			Assert.False(preload.Checked);

			Select("x");
			Assert.True(loadBehavior.Visible);
			Assert.Equal("1 - Load at Startup", loadBehavior.Text);
			Assert.True(preload.Checked);

			Select("VS 2005 Registry (Current User)");
			Assert.False(loadBehavior.Visible);
			Assert.False(preload.Visible);

			Select(m_folder);
			Assert.False(loadBehavior.Visible);
		}

		[Fact]
		public void OptionControls_WriteRegistryAndAddinXml()
		{
			Start();
			ComboBox loadBehavior = Control<ComboBox>("m_ddLoadBehavior");
			CheckBox preload = Control<CheckBox>("m_cbPreloadCommand");

			Select("My Add-in");
			// FindString matches the first item whose text starts with "1", here "1 - Load at
			// Startup".
			loadBehavior.SelectedIndex = loadBehavior.FindString("1");
			preload.Checked = true;
			Assert.Equal(1, Value(AddinsPath + @"\my.connect", "LoadBehavior"));
			Assert.Equal(1, Value(AddinsPath + @"\my.connect", "CommandPreload"));

			// 0 unchecks an enabled extension; a later choice still goes to LoadBehavior.
			loadBehavior.SelectedIndex = loadBehavior.FindString("0");
			Assert.False(Node("My Add-in").Checked);
			loadBehavior.SelectedIndex = loadBehavior.FindString("4");
			Assert.Equal(4, Value(AddinsPath + @"\my.connect", "LoadBehavior"));
			Assert.True(Node("My Add-in").Checked);

			// A disabled extension keeps its load behavior under the disabled name.
			Node("My Add-in").Checked = false;
			// While the extension is disabled, the chosen value goes to the disabled name, not to
			// LoadBehavior.
			loadBehavior.SelectedIndex = loadBehavior.FindString("0");
			Assert.Equal(0, Value(AddinsPath + @"\my.connect", Disabled));
			Assert.Null(Value(AddinsPath + @"\my.connect", "LoadBehavior"));

			Select("x");
			loadBehavior.SelectedIndex = loadBehavior.FindString("4");
			preload.Checked = false;
			Assert.Equal("4", AddinElement("x.addin", "LoadBehavior"));
			Assert.Equal("0", AddinElement("x.addin", "CommandPreload"));
		}

		[Fact]
		public void Explore_StartsExplorerWithSelectForFoldersAndFiles()
		{
			Start();

			// The stand-ins report their arguments as the program receives them, quotes taken off.
			Select(m_folder);
			ClickLink("linkSelected");
			Assert.Equal("explorer.exe /select," + m_folder, ReadLog());

			File.Delete(s_log);
			Select("y.addin");
			ClickLink("linkSelected");
			// Explorer is given the file's real name on disk, not the node's text.
			Assert.Equal("explorer.exe /select," + Path.Combine(m_folder, "y.addin.disabled"), ReadLog());
		}

		[Fact]
		public void ExploreRegisteredExtension_WritesFavoriteAndStartsRegedit()
		{
			Start();

			Select("My Add-in");
			ClickLink("linkSelected");

			Assert.Equal("regedit.exe", ReadLog());
			// The expected key is joined with Path.Combine, so on a system whose separator is '/',
			// "my.connect" follows a '/'.
			Assert.Equal(@"HKEY_CURRENT_USER\" + Path.Combine(AddinsPath, "my.connect"),
				Value(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit\Favorites", "AddInManager - last Explore"));
		}

		[Fact]
		public void ResetAddin_StartsDevenvOnlyWithInstallDir()
		{
			Start();
			Select("x");

			ClickLink("m_linkResetAddin2005");
			// InstallDir in HKLM points at the stubs folder, so the second click finds devenv.exe
			// there.
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\VisualStudio\8.0").SetValue("InstallDir", s_stubs);
			ClickLink("m_linkResetAddin2005");

			// Only the second click, with InstallDir, starts anything.
			Assert.Equal("devenv.exe /ResetAddin X.Connect", ReadLog());
		}
		#endregion

		#region Rules
		[Fact]
		public void ResolvePath_ExpandsVariablesAndPlaceholdersAndFailsOnUnknown()
		{
			Environment.SetEnvironmentVariable("ADDINMANAGER_TEST_DIR", "/opt/addins");
			string path = @"%ADDINMANAGER_TEST_DIR%\a";
			Assert.True(AddInRegistry.ResolvePath(ref path));
			// Only the variable is replaced; the backslash stays as written.
			Assert.Equal(@"/opt/addins\a", path);

			path = @"%vsMyDocuments%\Addins";
			Assert.True(AddInRegistry.ResolvePath(ref path));
			// %vsMyDocuments% expands to HOME + "/Documents\Visual Studio 2005".
			Assert.Equal(s_temp + @"/Documents\Visual Studio 2005\Addins", path);

			path = @"%NOPE%\x";
			Assert.False(AddInRegistry.ResolvePath(ref path));
		}

		[Fact]
		public void ReplaceNC_ReplacesAllIgnoringCaseButNotInsertedText()
		{
			Assert.Equal("b-b-c", AddInRegistry.ReplaceNC("a-A-c", "a", "b"));
			// "A" becomes "aa" and not an endless chain, because inserted text is not searched
			// again.
			Assert.Equal("aa", AddInRegistry.ReplaceNC("A", "a", "aa"));
		}
		#endregion

		#region Helpers
		void Start()
		{
			m_form = new FormMain();
			m_form.Show();
		}

		T Control<T>(string name) where T : Control
		{
			// Searches all nested controls; with no match, indexing [0] throws.
			return (T)m_form.Controls.Find(name, true)[0];
		}

		TreeNode Node(string text)
		{
			return Find(Control<TreeView>("tvAddIns").Nodes, text);
		}

		static TreeNode Find(TreeNodeCollection nodes, string text)
		{
			foreach (TreeNode node in nodes)
			{
				// Depth-first search: a node is tested before its children, and the first exact
				// text match wins.
				TreeNode found = node.Text == text ? node : Find(node.Nodes, text);
				if (found != null)
					return found;
			}
			return null;
		}

		void Select(string text)
		{
			// Setting SelectedNode triggers the same handlers as a click, which show or hide the
			// option controls.
			Control<TreeView>("tvAddIns").SelectedNode = Node(text);
		}

		void ClickLink(string name)
		{
			LinkLabel link = Control<LinkLabel>(name);
			// LinkLabel has no public way to raise LinkClicked, so the protected OnLinkClicked is
			// called by reflection with the label's first link.
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
		}

		/// <summary>
		/// The stand-ins run on their own; waits up to ten seconds for their line.
		/// </summary>
		static string ReadLog()
		{
			// Polls 100 times at 100 ms, up to ten seconds; if the file never appears, ReadAllText
			// throws.
			for (int i = 0; i < 100 && !File.Exists(s_log); ++i)
				Thread.Sleep(100);
			// The file can exist before its line is written, so this waits a further 200 ms; Trim
			// removes the trailing newline.
			Thread.Sleep(200);
			return File.ReadAllText(s_log).Trim();
		}

		// Keys stay open: under Mono, closing one handle of a key cuts off the program's other
		// handles of it.
		static void SetValues(string path, params object[] namesAndValues)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(path);
			// Arguments alternate as name, value, name, value.
			for (int i = 0; i < namesAndValues.Length; i += 2)
				key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
		}

		static object Value(string path, string name)
		{
			// GetValue returns null for a missing name, which the asserts use to mean the value
			// was moved away.
			return Registry.CurrentUser.OpenSubKey(path).GetValue(name);
		}

		void WriteAddin(string file, string fullClassName, int loadBehavior, int preload)
		{
			// The UTF-16 declaration matches the Encoding.Unicode bytes written.
			File.WriteAllText(Path.Combine(m_folder, file), "<?xml version=\"1.0\" encoding=\"UTF-16\"?>"
				+ "<Extensibility xmlns=\"" + Namespace + "\"><Addin><FullClassName>" + fullClassName + "</FullClassName>"
				+ "<LoadBehavior>" + loadBehavior + "</LoadBehavior><CommandPreload>" + preload + "</CommandPreload>"
				+ "</Addin></Extensibility>", Encoding.Unicode);
		}

		string AddinElement(string file, string name)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(m_folder, file));
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("xx", Namespace);
			// Unprefixed names would not match elements in the default namespace, so every step
			// uses xx.
			return doc.SelectSingleNode("/xx:Extensibility/xx:Addin/xx:" + name, nsmgr).InnerText;
		}
		#endregion
	}
}

/*
 * Manages add-in entries of two kinds: folders whose paths are stored as registry value names, and
 * the files ending in the normal extension (enabled) or that extension plus the disabled suffix
 * (disabled) found inside them. A folder entry resolves its stored path through
 * AddInRegistry.ResolvePath, lists its files as file entries, and is enabled or disabled by moving
 * its registry value between the parent key and a disabled subkey. A file entry is enabled or
 * disabled by renaming, and reads or writes its load options in its XML. AddInRegistry holds the
 * shared string, path and registry helpers.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml;

namespace AddInManager
{
	public class AIIRegistryFreeSearchPath:AddInInfoImpl
	{
		/// <summary>
		/// Raw stored text, possibly holding placeholders; it doubles as the registry value name,
		/// so it must stay unresolved.
		/// </summary>
		private string m_path;
		/// <summary>
		/// Supplies the hive, key path and disabled-subkey name used by Activate.
		/// </summary>
		private AIIRegistryFreeSearchPathKey m_parent;

		public AIIRegistryFreeSearchPath(AIIRegistryFreeSearchPathKey parent, string path, bool active):base(path, active)
		{
			m_parent=parent;
			m_path=path;
		}

		public override void Explore()
		{
			// resolve environment variables
			string path= m_path;
			// Resolves a copy, keeping m_path intact; on failure the partly expanded text is what
			// the message shows.
			if(!AddInRegistry.ResolvePath(ref path))
			{
				string msg="Cannot resolve the path '{0}'";
				MessageBox.Show(String.Format (msg, path));
				return;
			}

			// ensure existence of the folder
			System.IO.DirectoryInfo dir=new System.IO.DirectoryInfo(path);
			if(!dir.Exists)
			{
				string msg="The path '{0}' does not exist.\nDo you want to create it?";
				DialogResult ret=MessageBox.Show(String.Format (msg, path), "", 
					MessageBoxButtons.YesNo, MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button2);
				if(ret!=DialogResult.Yes)
					return;
				// Created before Explorer runs so the selection target exists.
				System.IO.Directory.CreateDirectory(path);
			}

			// call explorer
			System.Diagnostics.Process.Start("explorer.exe", "/select,\""+path+"\"");
		}

		public override void Activate(bool on)
		{
			// Opened writable; if the key is missing, nothing changes and m_active keeps its
			// value.
			RegistryKey key=m_parent.Hive.OpenSubKey (m_parent.RegPath, true);
			if(key==null)
				return;

			RegistryKey disabledKey;
			// Enabling only opens the disabled subkey, while disabling creates it so the value has
			// somewhere to go.
			if(on)
				disabledKey=key.OpenSubKey(m_parent.RegPathDisabledSubKey, true);
			else
				disabledKey=key.CreateSubKey(m_parent.RegPathDisabledSubKey);
			if(disabledKey==null)
				return;

			if(on)
			{
				// The value carries no data, only its name; the new location is written before the
				// old one is deleted.
				key.SetValue(m_path, "");
				disabledKey.DeleteValue(m_path);
				m_active= true;
			}
			else
			{
				disabledKey.SetValue(m_path, "");
				key.DeleteValue(m_path);
				m_active=false;
			}
			disabledKey.Close();
			key.Close();
		}

		public override System.Collections.Generic.IEnumerable<IAddInInfo> GetChildren()
		{
			// resolve environment variables
			string path= m_path;
			if(!AddInRegistry.ResolvePath(ref path))
				return null;

			// ensure existence of the folder
			System.IO.DirectoryInfo dir=new System.IO.DirectoryInfo(path);
			if(!dir.Exists)
				return null;

			System.IO.FileInfo[] enabledFiles=dir.GetFiles("*"+AIIRegistryFreeAddIn.NormalExtension);
			System.IO.FileInfo[] disabledFiles=dir.GetFiles("*"+AIIRegistryFreeAddIn.NormalExtension
				+AIIRegistryFreeAddIn.DisableExtension);
			if(enabledFiles.Length+disabledFiles.Length==0)
				return null;
			
			// Enabled files fill the front of the array, disabled files follow.
			AIIRegistryFreeAddIn[] ret=new AIIRegistryFreeAddIn[enabledFiles.Length+disabledFiles.Length];
		
			for(int i=0; i<enabledFiles.Length; i++)
				ret[i]=new AIIRegistryFreeAddIn(System.IO.Path.Combine(path, enabledFiles[i].ToString()));

			for(int i=0; i<disabledFiles.Length; i++)
				ret[i+enabledFiles.Length]=new AIIRegistryFreeAddIn(System.IO.Path.Combine(path,
					disabledFiles[i].ToString()));

			return ret;
		}
	}

	public class AIIRegistryFreeAddIn:AddInInfoImpl
	{
		private string m_filePath;
		private string m_filePathInactive;

		/// <summary>
		/// Both suffixes are compared case-insensitively by the file entry constructor.
		/// </summary>
		public static string DisableExtension=".disabled";
		public static string NormalExtension=".addin";

		/// <summary>
		/// Display text drops only the last extension: "Foo.addin" gives "Foo",
		/// "Foo.addin.disabled" gives "Foo.addin".
		/// </summary>
		public AIIRegistryFreeAddIn(string filePath):base(
			System.IO.Path.GetFileNameWithoutExtension(filePath), false)
		{
			string ext=System.IO.Path.GetExtension(filePath);
			// Any extension other than the normal one counts as disabled.
			m_active=ext.ToLower()==NormalExtension.ToLower();

			if(m_active)
			{
				m_filePath=filePath;
				m_filePathInactive=filePath+DisableExtension;
			}
			else
			{
				m_filePathInactive=filePath;
				// Strips the suffix by length, e.g. "C:\x\Foo.addin.disabled" minus 9 characters
				// gives "C:\x\Foo.addin"; the path must end with the suffix.
				int index=filePath.Length-DisableExtension.Length;
				m_filePath=filePath.Substring(0, index);
			}
		}

		public override void Explore() 
		{
			// call explorer
			string path=m_active ? m_filePath : m_filePathInactive;
			System.Diagnostics.Process.Start("explorer.exe", "/select,\""+path+"\"");
		}

		public override void Activate(bool on)
		{
			if(on)
			{
				// m_active changes only after the move returns, so a thrown exception leaves the
				// flag matching the file name.
				System.IO.File.Move(m_filePathInactive, m_filePath);
				m_active=true;
			}
			else
			{
				System.IO.File.Move(m_filePath, m_filePathInactive);
				m_active=false;
			}
		}

		public override bool GetAddinOptions(out bool preload, out int loadBehavior, out string fullName)
		{
			string path=m_active ? m_filePath : m_filePathInactive;

			XmlDocument doc = new XmlDocument();
			// No resolver, so external DTDs or entities are not fetched while loading.
			doc.XmlResolver=null;
			doc.Load(path);

			XmlNode xmlNode;
			// Lookups match only elements in this namespace via the xx prefix.
			string namespaceURI="http://schemas.microsoft.com/AutomationExtensibility";
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("xx", namespaceURI);

			// Extensibility/Addin/FullClassName
			xmlNode=doc.SelectSingleNode ("/xx:Extensibility/xx:Addin/xx:FullClassName", nsmgr);
			if(xmlNode!=null)
				fullName=xmlNode.InnerText;
			else
				fullName="";

			// Extensibility/Addin/CommandPreload
			xmlNode=doc.SelectSingleNode ("/xx:Extensibility/xx:Addin/xx:CommandPreload", nsmgr);
			if(xmlNode!=null)
				preload=xmlNode.InnerText.Contains("1");
			else
				preload=false;

			// Extensibility/Addin/LoadBehavior
			xmlNode=doc.SelectSingleNode ("/xx:Extensibility/xx:Addin/xx:LoadBehavior", nsmgr);
			if(xmlNode!=null)
				loadBehavior=Convert.ToInt32(xmlNode.InnerText);
			else
				loadBehavior=0;

			// Load or parse errors propagate as exceptions rather than returning false.
			return true;
		}

		/// <summary>
		/// A null argument leaves the matching element untouched.
		/// </summary>
		public override void SetAddinOptions(bool? preload, int? loadBehavior)
		{
			string path=m_active ? m_filePath : m_filePathInactive;

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver=null;
			doc.Load(path);
			
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			string namespaceURI="http://schemas.microsoft.com/AutomationExtensibility";
			nsmgr.AddNamespace("xx", namespaceURI);

			XmlNode xmlAddin;
			xmlAddin=doc.SelectSingleNode ("/xx:Extensibility/xx:Addin", nsmgr);
			// Without an Addin element nothing is changed, yet the file is still saved.
			if(xmlAddin!=null)
			{
				XmlNode xmlNode;

				// Extensibility/Addin/CommandPreload
				if(preload!=null)
				{
					xmlNode=doc.SelectSingleNode ("/xx:Extensibility/xx:Addin/xx:CommandPreload", nsmgr);
					if(xmlNode==null)
					{
						// Created in the same namespace so a later lookup finds it; it is appended
						// at the end of Addin.
						xmlNode=doc.CreateElement("CommandPreload", namespaceURI);
						xmlAddin.AppendChild(xmlNode);
					}
					xmlNode.InnerText=preload.Value ? "1" : "0";
				}

				// Extensibility/Addin/LoadBehavior
				if(loadBehavior!=null)
				{
					xmlNode=doc.SelectSingleNode ("/xx:Extensibility/xx:Addin/xx:LoadBehavior", nsmgr);
					if(xmlNode==null)
					{
						xmlNode=doc.CreateElement("LoadBehavior", namespaceURI);
						xmlAddin.AppendChild(xmlNode);
					}
					xmlNode.InnerText=Convert.ToString(loadBehavior.Value);
				}
			}

			doc.Save(path);
		}
	}

	public class AddInRegistry
	{
		/// <summary>
		/// Returns a new array holding only the non-empty strings, in their original order.
		/// </summary>
		public static string[] RemoveEmptyStrings(string[] values)
		{
			return Array.FindAll<string>(values, IsNotEmpty);
		}

		private static bool IsNotEmpty(string s)
		{
			return s.Length!=0;
		}

		// case-insensitive replace of all occurrences
		public static string ReplaceNC(string s, string oldVal, string newVal)
		{
			int start=0;
			while(true)
			{
				// Search resumes after the inserted text, so a replacement containing oldVal
				// cannot loop; ReplaceNC("%A%x%a%","%a%","B") gives "Bx%a%", then "BxB", then
				// returns.
				int pos=s.IndexOf(oldVal, start, StringComparison.CurrentCultureIgnoreCase);
				if(pos<0)
					return s;
				s=s.Substring(0, pos)+newVal+s.Substring(pos+oldVal.Length);
				start=pos+newVal.Length;
			}
		}

		public static bool ResolvePath(ref string path)
		{
			// Known environment variables expand first; unknown ones stay as %NAME% for the steps
			// below.
			path=Environment.ExpandEnvironmentVariables(path);

			// Each placeholder maps to a shell folder plus this subfolder, e.g.
			// "%VSMYDOCUMENTS%\Addins" becomes "<Documents>\Visual Studio 2005\Addins".
			string vsFolder="\\Visual Studio 2005";

			string myDocuments=Win32Extras.Shell.SHGetFolderPath(Win32Extras.Shell.CSIDL.Personal);
			// An empty folder lookup leaves the placeholder in place, which makes the final check
			// fail.
			if(myDocuments.Length!=0)
				path=ReplaceNC(path, "%VSMYDOCUMENTS%", myDocuments+vsFolder);

			string appData=Win32Extras.Shell.SHGetFolderPath(Win32Extras.Shell.CSIDL.Appdata);
			if(appData.Length!=0)
				path=ReplaceNC(path, "%VSAPPDATA%", appData+vsFolder);

			string commonAppData=Win32Extras.Shell.SHGetFolderPath(Win32Extras.Shell.CSIDL.CommonAppdata);
			if(commonAppData.Length!=0)
				path=ReplaceNC(path, "%VSCOMMONAPPDATA%", commonAppData+vsFolder);

			// unresolved variables left
			if(path.IndexOf('%')>=0)
				return false;
			return true;
		}

		/// <summary>
		/// Stores the key as a Regedit favorite under a fixed name, then starts regedit; a hive
		/// outside the five listed leaves the path without a root prefix.
		/// </summary>
		public static void ExploreRegistry(string regPath, RegistryKey hive)
		{
			string favoritesPath="Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit\\Favorites";
			// CreateSubKey opens the favorites key or creates it if absent.
			RegistryKey favorites=Registry.CurrentUser.CreateSubKey(favoritesPath);

			if(hive==Registry.CurrentUser)
				regPath="HKEY_CURRENT_USER\\"+regPath;
			else if(hive==Registry.LocalMachine)
				regPath="HKEY_LOCAL_MACHINE\\"+regPath;
			else if(hive==Registry.ClassesRoot)
				regPath="HKEY_CLASSES_ROOT\\"+regPath;
			else if(hive==Registry.CurrentConfig)
				regPath="HKEY_CURRENT_CONFIG\\"+regPath;
			else if(hive==Registry.Users)
				regPath="HKEY_USERS\\"+regPath;

			favorites.SetValue("AddInManager - last Explore", regPath);
			favorites.Close();
			System.Diagnostics.Process.Start("regedit.exe");
		}
	}
}

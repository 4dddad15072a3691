using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32Extras
{
	/// <summary>
	/// Thin wrapper over shell32 SHGetFolderPath for finding special folder paths.
	/// </summary>
	internal class Shell
	{
#region DLLImports
		[DllImport("shell32.dll")]
		private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken,
			uint dwFlags, StringBuilder pszPath);
#endregion

#region Enumerations
		public enum CSIDL
		{
			Favorites = 0x0006,
			InternetCache = 0x0020,
			/// <summary>
			/// Flag bits are combined with a folder id by OR and are not folders themselves.
			/// </summary>
			FlagCreate = 0x8000,		// force folder creation in SHGetFolderPath()
			FlagDontVerify = 0x4000,	// return an unverified folder path

			Admintools = 0x0030,	// <user name>\Start Menu\Programs\Administrative Tools
			Altstartup = 0x001d,	// non localized startup
			Appdata = 0x001a,		// <user name>\Application Data
			Bitbucket = 0x000a,		// <desktop>\Recycle Bin
			CdburnArea = 0x003b,	// USERPROFILE\Local Settings\Application Data\Microsoft\CD Burning
			CommonAdmintools = 0x002f,	// All Users\Start Menu\Programs\Administrative Tools
			CommonAltstartup = 0x001e,	// non localized common startup
			CommonAppdata = 0x0023,		// All Users\Application Data
			CommonDesktopdirectory = 0x0019,//All Users\Desktop
			CommonDocuments = 0x002e,	// All Users\Documents
			CommonFavorites = 0x001f,
			CommonMusic = 0x0035,
			CommonPictures = 0x0036,
			CommonPrograms = 0x0017,	// All Users\Programs
			CommonStartmenu = 0x0016,	// All Users\Start Menu
			CommonStartup = 0x0018,	// All Users\Startup
			CommonTemplates	= 0x002D,	// All Users\Templates
			CommonVideo	= 0x0037,
			Computersnearme	= 0x003d,
			Connections	= 0x0031,	// Network and Dial-up Connections
			Controls = 0x0003,	// My Computer\Control Panel
			Cookies	= 0x0021,
			Desktop	= 0x0000,	// <desktop>	
			Desktopdirectory = 0x0010,	// USERPROFILE\Desktop
			Drives	= 0x0011,	// My Computer
			Fonts = 0x0014,	// windows\fonts
			History	= 0x0022,
			Internet = 0x0001,	// Internet Explorer (icon on desktop)
			LocalAppdata = 0x001c,	// USERPROFILE\Local Settings\Applicaton Data (non roaming)
			Mydocuments	= 0x000c,	// logical My Documents desktop icon
			Mymusic	= 0x000d,	// "My Music" folder
			Mypictures	= 0x0027,	// USERPROFILE\My Documents\My Pictures
			Myvideo	= 0x000e,	// "My Videos" folder
			Nethood	= 0x0013,	// %APPDATA%\Microsoft\Windows\Network Shortcuts
			Network	= 0x0012,	// Network Neighborhood (My Network Places)
			Personal = 0x0005,	// "My Documents" folder
			Photoalbums	= 0x0045,	// USERPROFILE\My Documents\My Pictures\Photo Albums
			Playlists	= 0x003F,	// USERPROFILE\My Documents\My Music\Playlists
			Printers = 0x0004,	// My Computer\Printers
			Printhood	= 0x001b,	// %APPDATA%\Microsoft\Windows\Printer Shortcuts
			Profile	= 0x0028,	// USERPROFILE
			Profiles = 0x003e,	// <user name>\Local Settings\Application Data\Microsoft\Windows\Schedplgns
			ProgramFiles = 0x0026,	// C\Program Files
			ProgramFilesCommon = 0x002b,// C\Program Files\Common
			Programs = 0x0002,	// Start Menu \ Programs
			Recent	= 0x0008,	// Recently-used items
			Resources	= 0x0038,	// Resource Direcotry
			SampleMusic = 0x0040,// %PUBLIC%\Music
			SamplePlaylists = 0x0041,// %PUBLIC%\Music\Sample Playlists
			SamplePictures = 0x0042,// %PUBLIC%\Pictures
			SampleVideos	= 0x0043,// %PUBLIC%\Video
			Sendto = 0x0009,
			Startmenu = 0x000b,
			Startup = 0x0007,
			System = 0x0025,
			Windows	= 0x0024,
			Templates = 0x0015,
			/// <summary>
			/// Not a folder id. Its value equals FlagCreate OR Windows.
			/// </summary>
			_max = 0x8024
		}
#endregion

#region public

		/// <summary>
		/// The token argument is ignored; the current user's token (IntPtr.Zero) is always passed.
		/// </summary>
		public static string SHGetFolderPath(IntPtr hwndOwner, CSIDL nFolder, IntPtr token, bool getDefault)
		{	// returns empty string on failure
			// A 1024-character buffer is longer than MAX_PATH (260), the size the API expects.
			StringBuilder path = new StringBuilder(1024);
			// The HRESULT is dropped. On failure the buffer stays empty, so callers get an empty
			// string and cannot tell why.
			SHGetFolderPath( hwndOwner, (int)nFolder, IntPtr.Zero, (uint)(getDefault ? 1 : 0), path);
			return path.ToString();
		}
		public static string SHGetFolderPath(CSIDL csidl)
		{
			return SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, false);
		}

		/// <summary>
		/// Flag 1 (SHGFP_TYPE_DEFAULT) asks for the folder's default location rather than its
		/// current, possibly redirected, one.
		/// </summary>
		public static string SHGetDefaultFolderPath(CSIDL csidl)
		{
			return SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, true);
		}

#endregion
	}
}

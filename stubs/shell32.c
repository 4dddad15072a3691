/* Stand-in for shell32.dll on Linux: SHGetFolderPath, as Win32Extras.Shell calls it, for the three
   folders that AddInRegistry.ResolvePath asks for. The path is written as UTF-8. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_PERSONAL 0x0005
#define CSIDL_APPDATA 0x001a
#define CSIDL_COMMON_APPDATA 0x0023
#define BUFFER_SIZE 1024	/* the StringBuilder Win32Extras.Shell passes */

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, unsigned dwFlags, char *pszPath)
{
	const char *home = getenv("HOME");
	const char *config = getenv("XDG_CONFIG_HOME");

	if (home == NULL)
		home = "";
	pszPath[0] = '\0';

	switch (nFolder)
	{
	case CSIDL_PERSONAL:
		snprintf(pszPath, BUFFER_SIZE, "%s/Documents", home);
		return 0;
	case CSIDL_APPDATA:
		if (config != NULL && config[0] != '\0')
			snprintf(pszPath, BUFFER_SIZE, "%s", config);
		else
			snprintf(pszPath, BUFFER_SIZE, "%s/.config", home);
		return 0;
	case CSIDL_COMMON_APPDATA:
		snprintf(pszPath, BUFFER_SIZE, "%s", "/usr/share");
		return 0;
	}
	return (int)0x80004005;	/* E_FAIL */
}

/* Stand-in for shell32.dll's SHGetSpecialFolderPath, built into libshell32.so: for
   CSIDL_SYSTEMX86 (0x29) it writes %SystemRoot%\SysWOW64 into the buffer; any other folder,
   or SystemRoot unset, gives false. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_SYSTEMX86 0x29
#define MAX_PATH 260

int SHGetSpecialFolderPath(void *hwndOwner, char *lpszPath, int nFolder, int fCreate)
{
    const char *root = getenv("SystemRoot");
    if (nFolder != CSIDL_SYSTEMX86 || root == NULL)
        return 0;
    snprintf(lpszPath, MAX_PATH, "%s\\SysWOW64", root);
    return 1;
}

/* Stand-in for shlwapi.dll: indirect strings. "@module,-id" names a string resource of a Windows
   module, and none exist here, so those fail; any other string is itself. */
#include <string.h>
#include "wstr.h"

int SHLoadIndirectString(const WCHAR *Source, WCHAR *Out, uint32_t OutCount, void *Reserved)
{
    if (OutCount) Out[0] = 0;
    if (!Source || Source[0] == '@') return (int)0x80004005;
    char *S = w2u(Source);
    u2w(S, Out, OutCount);
    free(S);
    return 0;
}

/* Stand-in for userenv.dll: the default user profile is the template new home folders are copied
   from, /etc/skel. The program declares it CharSet.Auto, which Mono passes as UTF-8 here. */
#include <string.h>

int GetDefaultUserProfileDirectory(char *ProfileDir, int *Size)
{
    static const char Dir[] = "/etc/skel";
    int Fits = ProfileDir && *Size >= (int)sizeof Dir;
    if (Fits) memcpy(ProfileDir, Dir, sizeof Dir);
    *Size = sizeof Dir;
    return Fits;
}

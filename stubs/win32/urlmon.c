/* Stand-in for urlmon.dll: there is no Internet Explorer engine whose features could be set. */
int CoInternetSetFeatureEnabled(int Feature, int Flags, int Enable)
{
    return 0;
}

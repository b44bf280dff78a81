/* Stand-in for the one kernel32.dll export that LoopPair calls. It answers as Windows does for a
   process without package identity: APPMODEL_ERROR_NO_PACKAGE (15700). Loaded with LD_PRELOAD. */
int GetCurrentPackageFullName(int *length, void *name)
{
    (void)length;
    (void)name;
    return 15700;
}

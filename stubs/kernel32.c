/* Stand-in for kernel32.dll's SetDllDirectory, which Mono does not have off Windows.
   数据库.dll.config maps kernel32.dll here. It takes the folder and answers success;
   the library's native code is found beside the assemblies. */
int SetDllDirectory(const char *lpPathName)
{
    (void)lpPathName;
    return 1;
}

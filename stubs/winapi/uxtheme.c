/* Stand-in for uxtheme.dll under Mono on Linux: SetWindowTheme does nothing and reports S_OK. */
int SetWindowTheme(void *hwnd, const void *subAppName, const void *subIdList)
{
  return 0;
}

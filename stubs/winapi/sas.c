/* Stand-in for sas.dll under Mono on Linux: SendSAS only reports the Ctrl+Alt+Del request. */
#include <stdio.h>

void SendSAS(int asUser)
{
  fputs("SendSAS: Ctrl+Alt+Del istendi\n", stderr);
}

/* Stand-in for the two outside programs that setup.exe works on: the bus program (Otobusim.exe) and
   the local AI engine (OtobusimAI.exe serve). It does nothing but stay running until it is closed or
   killed. Native, so that under Mono a process's MainModule is this file. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}

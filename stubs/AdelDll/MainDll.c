/*
 * Stand-in for Adel's native encoder library (AdelDll\MainDll.dll), which drives a card encoder
 * device and is not available here. It holds only the calls CutKeycard makes: Init, NewKey and
 * endsession. Built with gcc into libMainDll.so; App.config's dllmap sends the DllImport to it.
 * The char[] arguments arrive as byte buffers with no closing zero, so only what is needed is read.
 */
#include <stdio.h>

static int session = 0;
static long long lastcard = 0;

/* 0 starts a session; 21 (lock software not supported) unless software is 1 to 10. */
int Init(int software, char *server, char *username, int port, int encoders, int tmencoder)
{
    if (software < 1 || software > 10)
        return 21;
    session = 1;
    return 0;
}

int endsession(void)
{
    session = 0;
    return 0;
}

/* 20 (Init not called) without a session; else gives the next card number and returns 0. */
int NewKey(char *room, char *gate, char *stime, char *guestname, char *guestid, int overflag,
           long long *cardno, char *track1, char *track2, int breakfast)
{
    if (!session)
        return 20;
    *cardno = ++lastcard;
    printf("Adel card %lld cut, stay %.24s\n", *cardno, stime);
    fflush(stdout);
    return 0;
}

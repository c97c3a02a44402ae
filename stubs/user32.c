/* Stand-in for the Windows window manager (user32) with the three calls Launcher.cs makes.
   A window is a file named by its class in ~/.user32: its owner's process id on the first line,
   then its queue, one "msg wparam lparam" line per posted message. A handle is a slot holding
   that file's path.
   Mono's Process.WaitForExit can't wait for a process that is not its own child and answers at
   once, so PostMessage returns only once the owner has taken the message off the queue or has
   ended, at most after 15 s, the wait that Launcher.cs allows. */
#include <stdio.h>
#include <signal.h>
#include <unistd.h>
#include <sys/stat.h>
#include "utf16.h"

static char windows[8][4096];
static int count;

static unsigned owner(const char*path)
{
    unsigned pid=0;FILE*f=fopen(path,"r");
    if(f){if(fscanf(f,"%u",&pid)!=1)pid=0;fclose(f);}
    return pid;
}
// A zombie counts as alive until it is reaped, as Mono's Process counts it.
static int alive(unsigned pid)
{
    return !kill(pid,0);
}
intptr_t FindWindow(const uint16_t*cls,const uint16_t*title)
{
    int slot=count%8;char*name=narrow(cls);
    snprintf(windows[slot],4096,"%s/.user32/%s",getenv("HOME"),name);free(name);
    unsigned pid=owner(windows[slot]);
    if(!pid||!alive(pid))return 0;
    count++;return slot+1;
}
uint32_t GetWindowThreadProcessId(intptr_t hwnd,uint32_t*pid)
{
    return *pid=owner(windows[hwnd-1]);
}
int PostMessage(intptr_t hwnd,uint32_t msg,intptr_t wp,intptr_t lp)
{
    const char*path=windows[hwnd-1];unsigned pid=owner(path);
    if(!pid||!alive(pid))return 0;
    FILE*f=fopen(path,"a");if(!f)return 0;
    fprintf(f,"%u %ld %ld\n",msg,(long)wp,(long)lp);
    long end=ftell(f);fclose(f);
    struct stat st;
    for(int i=0;i<150&&alive(pid)&&!stat(path,&st)&&st.st_size>=end;i++)usleep(100000);
    return 1;
}

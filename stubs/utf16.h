/* Part of the stand-ins in stubs/: Mono passes CharSet.Unicode strings as UTF-16, which they turn
   into UTF-8 and back through iconv. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

// Converts as much of in as fits into out and returns the bytes written.
static size_t convert(const char*to,const char*from,const char*in,size_t size,char*out,size_t room)
{
    iconv_t cd=iconv_open(to,from);char*src=(char*)in,*dst=out;size_t left=room;
    iconv(cd,&src,&size,&dst,&left);iconv_close(cd);
    return room-left;
}
static char*narrow(const uint16_t*text)
{
    size_t n=0;while(text[n])n++;
    char*out=malloc(4*n+1);
    out[convert("UTF-8","UTF-16LE",(const char*)text,2*n,out,4*n)]=0;
    return out;
}

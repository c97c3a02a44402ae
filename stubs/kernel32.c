/* Stand-in for kernel32's INI calls that Launcher.cs makes, GetPrivateProfileString and
   WritePrivateProfileString, working on UTF-8 files. Sections and keys match without regard to
   case, as on Windows. */
#include <stdio.h>
#include <strings.h>
#include "utf16.h"

// The whole file, or "" when it can't be read.
static char*load(const char*path)
{
    FILE*f=fopen(path,"rb");long n=0;
    if(f&&!fseek(f,0,SEEK_END))n=ftell(f);
    char*buf=calloc(n+1,1);
    if(f){rewind(f);fread(buf,1,n,f);fclose(f);}
    return buf;
}
// 2 when the key is in the section: its line is [*start,*end) and its value starts at *value.
// 1 when only the section is: its last line ends at *end. 0 when neither is.
static int find(char*buf,const char*section,const char*key,size_t*start,size_t*end,char**value)
{
    int found=0,in=0;
    for(char*line=buf;*line;)
    {
        char*next=strchr(line,'\n');next=next?next+1:line+strlen(line);
        char*p=line+strspn(line," \t"),*mark;
        if(*p=='[')
        {
            mark=strchr(p,']');
            in=mark&&mark<next&&mark-p-1==strlen(section)&&!strncasecmp(p+1,section,mark-p-1);
            if(in){found=1;*end=next-buf;}
        }
        else if(in&&*p!='\r'&&*p!='\n')
        {
            *end=next-buf;mark=strchr(p,'=');
            if(mark&&mark<next)
            {
                char*tail=mark;while(tail>p&&(tail[-1]==' '||tail[-1]=='\t'))tail--;
                if(tail-p==strlen(key)&&!strncasecmp(p,key,tail-p)){*start=line-buf;*value=mark+1;return 2;}
            }
        }
        line=next;
    }
    return found;
}
uint32_t GetPrivateProfileString(const uint16_t*section,const uint16_t*key,const uint16_t*fallback,uint16_t*value,int capacity,const uint16_t*file)
{
    char*s=narrow(section),*k=narrow(key),*f=narrow(fallback),*path=narrow(file),*buf=load(path),*text=f;
    size_t start,end;
    if(find(buf,s,k,&start,&end,&text)==2)
    {
        text+=strspn(text," \t");
        size_t n=buf+end-text;while(n&&strchr(" \t\r\n",text[n-1]))n--;
        text[n]=0;
    }
    size_t n=convert("UTF-16LE","UTF-8",text,strlen(text),(char*)value,2*(capacity-1))/2;
    value[n]=0;
    free(s);free(k);free(f);free(path);free(buf);
    return n;
}
int WritePrivateProfileString(const uint16_t*section,const uint16_t*key,const uint16_t*value,const uint16_t*file)
{
    char*s=narrow(section),*k=narrow(key),*v=narrow(value),*path=narrow(file),*buf=load(path),*text;
    size_t start=strlen(buf),end=start;int ok=0;
    // A missing key is added after its section's last line, a missing section at the end.
    int found=find(buf,s,k,&start,&end,&text);
    if(found==1)start=end;
    FILE*out=fopen(path,"wb");
    if(out)
    {
        fwrite(buf,1,start,out);
        if(start&&buf[start-1]!='\n')fputc('\n',out);
        if(!found)fprintf(out,"[%s]\n",s);
        fprintf(out,"%s=%s\n",k,v);
        fputs(buf+end,out);
        ok=!fclose(out);
    }
    free(s);free(k);free(v);free(path);free(buf);
    return ok;
}

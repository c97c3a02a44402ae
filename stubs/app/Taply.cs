// Stand-in for the Taply app, which is not rebuilt here. It opens its main window the way the
// user32 stand-in keeps windows: a file named by the window class in ~/.user32, holding this
// process id and then the queued messages, one "msg wparam lparam" line each.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

class Taply
{
    static void Main()
    {
        var dir=Path.Combine(Environment.GetEnvironmentVariable("HOME"),".user32");
        Directory.CreateDirectory(dir);
        // Writing the file anew starts an empty queue, so no message meant for an earlier app is read.
        var window=Path.Combine(dir,"UniKey MainWnd");
        File.WriteAllText(window,Process.GetCurrentProcess().Id+"\n");
        // WM_COMMAND (273) with wParam 1000 is Exit. The message stays queued: PostMessage returns
        // once this process has ended, so the launcher finds it gone.
        while(!File.ReadAllLines(window).Skip(1).Contains("273 1000 0"))Thread.Sleep(100);
    }
}

/*
 * Launches the desktop app from a zip archive embedded as the manifest resource "payload". If a
 * window of class "UniKey MainWnd" exists, the launcher stops unless it was started with
 * --update-from and that window's process id; in that case it closes the window's process first.
 * It then copies old templates, unpacks the payload into a per-user releases folder named by its
 * SHA-256 hash, syncs the browser files, registers native messaging hosts and starts the
 * executable. Each new folder is built in a random staging directory and only moved to its final
 * name after every copy succeeded. Any exception ends in a single message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

class Launcher
{
    [DllImport("kernel32", CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileString(string section,string key,string fallback,StringBuilder value,int capacity,string file);
    [DllImport("kernel32", CharSet=CharSet.Unicode)] static extern bool WritePrivateProfileString(string section,string key,string value,string file);
    [DllImport("user32", CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string cls,string title);
    [DllImport("user32")] static extern uint GetWindowThreadProcessId(IntPtr hwnd,out uint pid);
    [DllImport("user32")] static extern bool PostMessage(IntPtr hwnd,uint msg,IntPtr wp,IntPtr lp);
    /// <summary>
    /// Copies at most once per user: it returns when the Templates store already exists or there is
    /// no old folder. The old folder is copied, never deleted.
    /// </summary>
    static void MigrateTemplates()
    {
        var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"UniKeyAnh\\Templates");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Taply");
        var store = Path.Combine(dir,"Templates");
        if(Directory.Exists(store) || !Directory.Exists(old))return;
        Directory.CreateDirectory(dir);
        var staging = Path.Combine(dir,"templates-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach(var source in Directory.GetFiles(old,"*",SearchOption.AllDirectories))
            {
                var target = Path.Combine(staging,source.Substring(old.Length+1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source,target);
                if(string.Equals(Path.GetExtension(target),".ini",StringComparison.OrdinalIgnoreCase))
                {
                    var item = new StringBuilder(32768);
                    // Only an [image] path inside the old folder is rewritten, and it points at
                    // store rather than staging because staging is renamed to store: old\img\x.png
                    // becomes store\img\x.png. A failed write aborts the whole copy.
                    if(GetPrivateProfileString("image","path","",item,item.Capacity,target)>0&&item.ToString().StartsWith(old+"\\",StringComparison.OrdinalIgnoreCase)
                        &&!WritePrivateProfileString("image","path",store+item.ToString().Substring(old.Length),target))throw new IOException("Không thể chuyển đường dẫn mẫu.");
                }
            }
            // If another launcher created store first, the move throws IOException, which is
            // ignored because store now exists; the finally block removes the leftover staging
            // folder.
            try{Directory.Move(staging,store);}
            catch(IOException){if(!Directory.Exists(store))throw;}
        }
        finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
    }

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            var taply=FindWindow("UniKey MainWnd",null);
            if(taply!=IntPtr.Zero)
            {
                uint taplyPid;GetWindowThreadProcessId(taply,out taplyPid);
                // The running instance is only shut down for exactly two arguments naming its own
                // process id, so an ordinary second launch just shows the message.
                if(args.Length!=2||args[0]!="--update-from"||!uint.TryParse(args[1],out var pid)||pid!=taplyPid)
                {
                    MessageBox.Show("Taply đang chạy. Nhấp chuột phải vào biểu tượng Taply ở khay hệ thống, chọn Thoát rồi mở lại tệp này.","Taply");
                    return;
                }
                using var process=Process.GetProcessById((int)taplyPid);
                // Posts WM_COMMAND with id 1000 and waits up to 15 seconds; a refused post or a
                // timeout aborts the launch.
                if(!PostMessage(taply,0x0111,(IntPtr)1000,IntPtr.Zero)||!process.WaitForExit(15000))throw new IOException("Chưa thể đóng Taply để cập nhật.");
            }
            MigrateTemplates();
            using var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload");
            using var sha256=SHA256.Create();
            // The folder name follows the content, so an unchanged payload reuses its extracted
            // release and a changed one gets a new folder.
            var identity=BitConverter.ToString(sha256.ComputeHash(input)).Replace("-","");
            var releases=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Taply","releases");
            Directory.CreateDirectory(releases);
            var root=Path.Combine(releases,identity);
            if(!Directory.Exists(root))
            {
                var staging=Path.Combine(releases,Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    // ComputeHash read the stream to its end, so it is rewound before unzipping;
                    // leaveOpen leaves disposal to the outer using.
                    input.Position=0;
                    using(var archive=new ZipArchive(input,ZipArchiveMode.Read,true))
                    foreach(var entry in archive.Entries)
                    {
                        var target=Path.GetFullPath(Path.Combine(staging,entry.FullName));
                        // Rejects any entry whose resolved path falls outside staging, such as
                        // names containing .. segments.
                        if(!target.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException();
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Directory entries have an empty Name and only create their folder.
                        if(entry.Name.Length>0)entry.ExtractToFile(target);
                    }
                    // Same race handling as in MigrateTemplates.
                    try{Directory.Move(staging,root);}
                    catch(IOException){if(!Directory.Exists(root))throw;}
                }
                finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
            }
            var app=Path.Combine(root,"Taply-Windows");
            var web=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Taply","web-trial");
            var source=Path.Combine(app,"browser");
            foreach(var item in Directory.GetFiles(source,"*",SearchOption.AllDirectories))
            {
                var target=Path.Combine(web,item.Substring(source.Length+1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Files are rewritten only when missing or different byte for byte; files in
                // web-trial that the release lacks are left in place.
                if(!File.Exists(target)||!File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(item)))File.Copy(item,target,true);
            }
            // Each key's default value names the manifest JSON in web-trial, which the release's
            // browser folder is expected to supply.
            foreach(var browser in new[]{"Google\\Chrome","BraveSoftware\\Brave-Browser","Microsoft\\Edge"})
            using(var key=Registry.CurrentUser.CreateSubKey("Software\\"+browser+"\\NativeMessagingHosts\\vn.taply.templates"))key.SetValue("",Path.Combine(web,"vn.taply.templates.json"));
            // The Mozilla key points at a separate manifest file.
            using(var key=Registry.CurrentUser.CreateSubKey("Software\\Mozilla\\NativeMessagingHosts\\vn.taply.templates"))key.SetValue("",Path.Combine(web,"firefox-host.json"));
            // The working directory is the release's app folder, so the started process resolves
            // relative paths there.
            Process.Start(new ProcessStartInfo(Path.Combine(app,"Taply.exe")){WorkingDirectory=app});
        }
        catch(Exception error){MessageBox.Show("Không thể mở Taply.\n"+error.Message,"Taply");}
    }
}

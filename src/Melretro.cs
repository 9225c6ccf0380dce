/*
 * Installs and launches a Windows desktop app from a folder the user picks. An embedded JSON lock
 * file pins the hash and size of each runtime asset (Python, ffmpeg, wheels and models). Prepare
 * unpacks a bundled resources.zip into a fresh staging folder, then downloads or reuses each
 * pinned asset through a staged Python downloader script, checks each one by SHA-256, and runs an
 * import smoke test. Only then does it move the staged folders into place, with the runtime folder
 * and its ready marker moved last. Main either runs this headless from the command line or walks
 * the user through it with dialogs, then opens the app.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Melretro.Release
{
    /// <summary>
    /// One pinned download, deserialized from the embedded lock JSON; the lowercase member names
    /// match the JSON keys, and Fetch sends the whole object back to the downloader on its stdin.
    /// </summary>
    public sealed class Asset
    {
        public string name{get;set;}
        public string url{get;set;}
        public string sha256{get;set;}
        /// <summary>
        /// Expected byte count; zero or below makes Matches skip the length check, though Ready
        /// still compares model sizes exactly.
        /// </summary>
        public long size{get;set;}
    }
    public sealed class AssetLock
    {
        public Asset python{get;set;}
        public Asset ffmpeg{get;set;}
        public Asset[] wheels{get;set;}
        public Asset[] models{get;set;}
    }
    /// <summary>
    /// Holds every path derived from one install root, and the pinned assets read from the embedded
    /// resource.
    /// </summary>
    internal sealed class Install
    {
        internal const string Version="1.0.0-beta.1";
        private static readonly Encoding Utf8=new UTF8Encoding(false);
        private readonly AssetLock pins;
        private readonly string root,cache,runtime,package,model;
        internal readonly string Payload,Python,FFmpeg,FFprobe;

        internal Install(string location)
        {
            // Empty, relative and UNC locations (anything starting with two backslashes) are
            // rejected before GetFullPath runs.
            if(string.IsNullOrWhiteSpace(location)||!Path.IsPathRooted(location)||location.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("اختار مجلد على قرص محلي.");
            root=Path.GetFullPath(location);
            string trimmed=root.TrimEnd('\\');
            // Rejects a bare drive: for "D:\" the trimmed full path "D:" equals the trimmed root
            // "D:", so a subfolder is required.
            if(trimmed==Path.GetPathRoot(root).TrimEnd('\\'))throw new IOException("اختار مجلد فرعي بدل القرص كله.");
            // The app, runtime and download folders carry Version in their names, so a new version
            // installs beside the old folders instead of over them.
            Payload=Path.Combine(root,"app-"+Version);
            runtime=Path.Combine(root,"runtime-"+Version);
            cache=Path.Combine(root,"downloads-"+Version);
            model=Path.Combine(root,"models","turbo");
            Python=Path.Combine(runtime,"python","python.exe");
            FFmpeg=Path.Combine(runtime,"ffmpeg","ffmpeg.exe");
            FFprobe=Path.Combine(runtime,"ffmpeg","ffprobe.exe");
            package=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"resources.zip");
            // The asset pins come from a resource compiled into the executable, not from a file on
            // disk; MaxJsonLength caps the JSON at 1,000,000 characters.
            using(var lockReader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("melretro.assets"),Utf8))
                pins=new JavaScriptSerializer{MaxJsonLength=1000000}.Deserialize<AssetLock>(lockReader.ReadToEnd());
        }

        /// <summary>
        /// Checks only that files exist and that model sizes match; it computes no hashes, so it
        /// runs fast enough to call at startup and before and after taking the lock.
        /// </summary>
        internal bool Ready()
        {
            return File.Exists(Path.Combine(runtime,"ready")) && File.Exists(Python) && File.Exists(FFmpeg) && File.Exists(FFprobe)
                && File.Exists(Path.Combine(Payload,"engine","desktop_engine.py")) && File.Exists(Path.Combine(root,"data","arabic.json"))
                && File.Exists(Path.Combine(root,"data","Hafs_20.ttf")) && File.Exists(Path.Combine(model,"model-source.json"))
                && pins.models.All(a=>File.Exists(Path.Combine(model,a.name))&&new FileInfo(Path.Combine(model,a.name)).Length==a.size);
        }
        internal void Open(){ Studio.Open(Payload,root,Python,FFmpeg,FFprobe); }
        /// <summary>
        /// Returns 2 without calling Studio when the install is not ready.
        /// </summary>
        internal int Check(){ return Ready() ? Studio.Check(Payload,root,Python,FFmpeg,FFprobe) : 2; }

        /// <summary>
        /// Hashes the file as a stream and returns 64 lowercase hex characters without dashes, the
        /// same form as the pinned sha256 strings.
        /// </summary>
        private static string Digest(string path)
        {
            using(var input=File.OpenRead(path))
            using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
        }
        private static bool Matches(string path,Asset a)
        {
            return File.Exists(path) && (a.size<=0 || new FileInfo(path).Length==a.size) && Digest(path)==a.sha256;
        }
        private static string DisplaySize(long value)
        {
            // Values under 1 GiB are shown in MB with one decimal, e.g. 1572864 gives "1.5 MB";
            // larger values use GB, e.g. 2147483648 gives "2.00 GB".
            if(value<1024L*1024*1024) return (value/1024.0/1024.0).ToString("0.0",CultureInfo.InvariantCulture)+" MB";
            return (value/1024.0/1024.0/1024.0).ToString("0.00",CultureInfo.InvariantCulture)+" GB";
        }
        /// <summary>
        /// Creates the folder, then walks up every parent to the drive root and throws if any level
        /// is a reparse point (a symlink or junction).
        /// </summary>
        private static void DirectoryAt(string path)
        {
            Directory.CreateDirectory(path);
            for(var directory=new DirectoryInfo(path); directory!=null; directory=directory.Parent)
                if((directory.Attributes&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("مجلد التثبيت لا يمكن يكون اختصار أو رابط: "+directory.FullName);
        }
        private static string Fetch(Asset a,string folder,string title,Action<string,int> report,CancellationToken token,string python,string downloader)
        {
            // The name must be a bare file name, so a pinned name cannot point outside the target
            // folder.
            if(string.IsNullOrEmpty(a.name)||Path.GetFileName(a.name)!=a.name||a.name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)
                throw new InvalidDataException("اسم غير صالح في ملف الإعداد.");
            string dest=Path.Combine(folder,a.name);
            token.ThrowIfCancellationRequested();
            if(File.Exists(dest)&&(File.GetAttributes(dest)&FileAttributes.ReparsePoint)!=0)throw new IOException("ملف التنزيل لازم يكون ملف عادي.");
            report("جاري التحقق: "+title,-1);
            // An existing file with the right size and hash is reused without starting a download.
            if(Matches(dest,a))return dest;
            report("جاري تنزيل: "+title,-1);
            // -I starts Python in isolated mode and -B stops it writing .pyc files; the script
            // gets the target folder and --one, and reads the asset to fetch from stdin.
            var si=new ProcessStartInfo(python,"-I -B \""+downloader+"\" \""+folder+"\" --one")
            {
                UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true
            };
            // On cancellation the registered callback kills the child process; that ends the
            // stdout loop below, and the token check after WaitForExit then throws.
            using(var worker=Process.Start(si))
            using(token.Register(()=>{ try{ if(!worker.HasExited)worker.Kill(); }catch(InvalidOperationException){}}))
            {
                // Stderr is drained in the background so that a full stderr pipe cannot stall the
                // child while this loop blocks reading stdout.
                var errorText=worker.StandardError.ReadToEndAsync();
                var body=Utf8.GetBytes(new JavaScriptSerializer().Serialize(a));
                worker.StandardInput.BaseStream.Write(body,0,body.Length);
                // Closing stdin marks the end of the JSON body for the script.
                worker.StandardInput.Close();
                string line;
                while((line=worker.StandardOutput.ReadLine())!=null)
                {
                    var pieces=line.Split(' ');
                    long got,total;
                    // Only lines of the form "received total" count as progress; for "50 200" the
                    // percent is 50*100/200 = 25, and a total of 0 or less reports -1 for
                    // indeterminate.
                    if(pieces.Length==2 && long.TryParse(pieces[0],out got) && long.TryParse(pieces[1],out total))
                        report(title+" — "+DisplaySize(got)+(total>0?" / "+DisplaySize(total):""),total>0?(int)(Math.Min(got,total)*100/total):-1);
                }
                worker.WaitForExit();
                token.ThrowIfCancellationRequested();
                // The file is hashed again after a download, so a zero exit code alone is not
                // enough.
                if(worker.ExitCode!=0 || !Matches(dest,a))
                {
                    // Only the last line of stderr goes into the message shown to the user.
                    string last=errorText.Result.Trim().Split('\n').LastOrDefault();
                    throw new IOException("تعذّر تنزيل "+title+". المحاولة الجاية هتكمل اللي اتنزّل لو أمكن.\n"+last);
                }
            }
            return dest;
        }
        /// <summary>
        /// Extracts the entries that map returns a non-null relative path for, after checking each
        /// path segment and that the final path stays under destination.
        /// </summary>
        private static void Unpack(string zip,string destination,Func<string,string> map,CancellationToken token)
        {
            DirectoryAt(destination);
            string full=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            using(var archive=ZipFile.OpenRead(zip))
            {
                foreach(var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Directory entries have an empty Name and are skipped, because folders are
                    // created as files need them.
                    if(string.IsNullOrEmpty(entry.Name))continue;
                    string relative=map(entry.FullName.Replace('\\','/'));
                    if(relative==null)continue;
                    if(relative.Split('/').Any(s=>string.IsNullOrEmpty(s)||s=="."||s==".."||s.IndexOfAny(Path.GetInvalidFileNameChars())>=0))
                        throw new InvalidDataException("مسار غير متوقع داخل حزمة التنزيل.");
                    string destinationFile=Path.GetFullPath(Path.Combine(destination,relative));
                    // The trailing separator on the prefix stops "C:\a" from matching a sibling
                    // such as "C:\ab".
                    if(!destinationFile.StartsWith(full,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("مسار غير صالح داخل الحزمة.");
                    DirectoryAt(Path.GetDirectoryName(destinationFile));
                    // A file already at the target path, for example one shipped by two wheels, is
                    // accepted only if its length and SHA-256 equal the entry's; otherwise
                    // extraction stops.
                    if(File.Exists(destinationFile))
                    {
                        if(entry.Length!=new FileInfo(destinationFile).Length)throw new InvalidDataException("Duplicate asset: "+relative);
                        using(var sha=SHA256.Create())
                        using(var input=entry.Open())
                        {
                            string packed=BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
                            if(packed==Digest(destinationFile))continue;
                        }
                        throw new InvalidDataException("Duplicate asset: "+relative);
                    }
                    entry.ExtractToFile(destinationFile);
                }
            }
        }
        /// <summary>
        /// Maps a wheel entry to its site-packages path: "pkg/__init__.py" is kept as is,
        /// "x-1.0.data/purelib/pkg/m.py" becomes "pkg/m.py", and any other .data subfolder such as
        /// scripts is dropped by returning null.
        /// </summary>
        private static string WheelPath(string name)
        {
            var pieces=name.Split('/');
            if(!pieces[0].EndsWith(".data",StringComparison.Ordinal))return name;
            if(pieces.Length<=2 || (pieces[1]!="purelib" && pieces[1]!="platlib"))return null;
            return string.Join("/",pieces.Skip(2));
        }
        /// <summary>
        /// An existing target is renamed aside with a random suffix before the staged folder moves
        /// in, so each step is a rename rather than a copy.
        /// </summary>
        private static void PublishFolder(string readyFolder,string dest)
        {
            if(Directory.Exists(dest))
                Directory.Move(dest,dest+".retained-"+Guid.NewGuid().ToString("N"));
            Directory.Move(readyFolder,dest);
        }
        internal void Prepare(Action<string,int> report,CancellationToken token)
        {
            // Checked again after the lock is taken, because another process may have finished the
            // install while this one waited.
            if(Ready())return;
            DirectoryAt(root);
            // FileShare.None means a second installer cannot open the lock file and gets an
            // IOException instead of running at the same time.
            using(new FileStream(Path.Combine(root,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                if(Ready())return;
                if(!File.Exists(package) || Digest(package)!=ReleasePins.PayloadSha256)
                    throw new IOException("ملف resources.zip ناقص أو تالف. فك ضغط حزمة آياتي كلها في نفس المجلد.");
                // Staging sits under root so the final Directory.Move calls stay on one volume.
                string staging=Path.Combine(root,"setup-"+Guid.NewGuid().ToString("N"));
                string stage=Path.Combine(staging,"runtime");
                string python=Path.Combine(stage,"python");
                string ffmpeg=Path.Combine(stage,"ffmpeg");
                string appStage=Path.Combine(staging,"app");
                string dataStage=Path.Combine(staging,"data");
                // Downloads and models go straight to their final folders, outside staging, so a
                // retry after a failure can reuse the files already fetched.
                DirectoryAt(cache); DirectoryAt(model); DirectoryAt(Path.Combine(root,"scratch"));
                report("جاري تجهيز مكتبة القرآن…",-1);
                // Only the app/, data/ and setup/ trees of the package are extracted.
                Unpack(package,staging,
                    name=>name.StartsWith("app/",StringComparison.Ordinal)||name.StartsWith("data/",StringComparison.Ordinal)||name.StartsWith("setup/",StringComparison.Ordinal)?name:null,
                    token);
                string pythonZip=Path.Combine(staging,"setup","python.zip");
                // The bundled Python archive is checked against its pin before its interpreter is
                // used to run the downloader.
                if(!Matches(pythonZip,pins.python))throw new InvalidDataException("بيئة التشغيل المرفقة غير سليمة.");
                Unpack(pythonZip,python,name=>name,token);
                string stagedPython=Path.Combine(python,"python.exe");
                string downloader=Path.Combine(staging,"setup","download_assets.py");
                // Keeps only bin/ffmpeg.exe and bin/ffprobe.exe from the archive, flattened into
                // the ffmpeg folder whatever top-level folder wraps them.
                Unpack(Fetch(pins.ffmpeg,cache,"محرّك الفيديو",report,token,stagedPython,downloader),ffmpeg,name=>{
                    string file=name.Split('/').Last();
                    return name.EndsWith("/bin/ffmpeg.exe",StringComparison.OrdinalIgnoreCase)||name.EndsWith("/bin/ffprobe.exe",StringComparison.OrdinalIgnoreCase)?file:null;
                },token);
                string purelib=Path.Combine(python,"site-packages");
                for(int wheelIndex=0;wheelIndex<pins.wheels.Length;wheelIndex++)
                {
                    Asset wheel=pins.wheels[wheelIndex];
                    string packagePath=Fetch(wheel,cache,"مكونات التفريغ "+(wheelIndex+1)+" / "+pins.wheels.Length,report,token,stagedPython,downloader);
                    Unpack(packagePath,purelib,WheelPath,token);
                }
                // The ._pth file fixes the embedded interpreter's import path to its zip, its own
                // folder and site-packages.
                File.WriteAllText(Path.Combine(python,"python313._pth"),"python313.zip\r\n.\r\nsite-packages\r\n",Utf8);
                foreach(var item in pins.models) Fetch(item,model,item.name=="model.bin"?"محرك Turbo":"إعدادات Turbo",report,token,stagedPython,downloader);
                string source=Path.Combine(model,"model-source.json");
                // Takes the folder part of the first model URL and swaps "/resolve/" for "/tree/",
                // e.g. ".../resolve/main/model.bin" becomes ".../tree/main".
                string repo=pins.models[0].url.Substring(0,pins.models[0].url.LastIndexOf('/')).Replace("/resolve/","/tree/");
                var sourceItems=pins.models.ToDictionary(a=>a.name,a=>a.sha256);
                string sourceText=new JavaScriptSerializer().Serialize(new{repo=repo,items=sourceItems});
                // The source file is rewritten only when its text differs, through a temporary
                // file and then Replace or Move.
                if(!File.Exists(source) || File.ReadAllText(source,Utf8)!=sourceText)
                {
                    string temporarySource=Path.Combine(model,".source-"+Guid.NewGuid().ToString("N"));
                    File.WriteAllText(temporarySource,sourceText,Utf8);
                    if(File.Exists(source))File.Replace(temporarySource,source,source+".previous-"+Guid.NewGuid().ToString("N"));
                    else File.Move(temporarySource,source);
                }
                report("جاري تشغيل اختبار أولي…",-1);
                TestRuntime(stagedPython,token);
                token.ThrowIfCancellationRequested();
                string data=Path.Combine(root,"data");
                // Translation JSON files from an earlier data folder are copied into the staged
                // data folder when no staged file has the same name, so staged files win.
                if(Directory.Exists(data))
                {
                    string sourceTranslations=Path.Combine(data,"translations");
                    if(Directory.Exists(sourceTranslations))
                        foreach(string file in Directory.EnumerateFiles(sourceTranslations,"*.json"))
                        {
                            string target=Path.Combine(dataStage,"translations",Path.GetFileName(file));
                            if(!File.Exists(target))File.Copy(file,target,false);
                        }
                }
                PublishFolder(appStage,Payload);
                PublishFolder(dataStage,data);
                // The ready marker is written inside the staged runtime and moved with it last, so
                // Ready cannot pass until the app and data folders are in place.
                File.WriteAllText(Path.Combine(stage,"ready"),Version,Utf8);
                PublishFolder(stage,runtime);
                if(!Ready())throw new IOException("التجهيز لم يكتمل.");
            }
        }
        private static void TestRuntime(string python,CancellationToken token)
        {
            // Imports the native packages in the staged interpreter and prints a marker that is
            // checked together with the exit code.
            var startInfo=new ProcessStartInfo(python,"-B -c \"import numpy, av, onnxruntime, ctranslate2, faster_whisper; print('MELRETRO_RUNTIME_OK')\"")
            {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            startInfo.EnvironmentVariables["PYTHONUTF8"]="1";
            using(var process=Process.Start(startInfo))
            {
                var output=process.StandardOutput.ReadToEndAsync();
                var error=process.StandardError.ReadToEndAsync();
                var deadline=Stopwatch.StartNew();
                // Polls every 200 ms so that cancellation and the 30-second limit can kill the
                // process; a cancel raises OperationCanceledException, while a timeout raises
                // IOException.
                while(!process.WaitForExit(200))
                {
                    if(token.IsCancellationRequested || deadline.ElapsedMilliseconds>30000){process.Kill();token.ThrowIfCancellationRequested();throw new IOException("مكونات التفريغ لم تستجب.");}
                }
                if(process.ExitCode!=0 || !output.Result.Contains("MELRETRO_RUNTIME_OK"))
                    throw new IOException("مكونات التفريغ لم تبدأ. تأكد من وجود Microsoft Visual C++ Runtime x64.\n"+error.Result);
            }
        }
    }

    internal static class Bootstrap
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                if(!Environment.Is64BitOperatingSystem)throw new InvalidOperationException("نسخة آياتي دي تحتاج ويندوز 64‑بت.");
                // Headless mode takes two arguments, a flag and an install path; --prepare
                // installs with no progress output, and both flags return Check's result as the
                // exit code.
                if(args.Length==2 && (args[0]=="--prepare" || args[0]=="--check"))
                {
                    var a=new Install(args[1]);
                    if(args[0]=="--prepare")a.Prepare((s,n)=>{},CancellationToken.None);
                    return a.Check();
                }
                // A text file beside the executable remembers the chosen location; it is used only
                // if it is under 4096 bytes and an install there is already ready.
                string beside=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Melretro-Location.txt");
                string defaultLocation=Directory.Exists("D:\\") ? @"D:\Melretro-Desktop\Windows" :
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Melretro Studio");
                try
                {
                    if(File.Exists(beside) && new FileInfo(beside).Length<4096)
                    {
                        string recorded=File.ReadAllText(beside,Encoding.UTF8).Trim();
                        if(new Install(recorded).Ready())defaultLocation=recorded;
                    }
                } catch(IOException){} catch(ArgumentException){} catch(UnauthorizedAccessException){}
                var install=new Install(defaultLocation);
                if(!install.Ready())
                {
                    var answer=MessageBox.Show("أول مرة، آياتي بينزّل حوالي 2 جيجابايت من ملفات التشغيل. بعدها التفريغ والتصدير يشتغلوا من غير إنترنت.\n\nالمكان المقترح:\n"+defaultLocation+"\n\nنعم للتجهيز هنا، لا لاختيار مكان تاني.","آياتي لويندوز",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Information);
                    if(answer==DialogResult.Cancel)return 0;
                    string selected=defaultLocation;
                    if(answer==DialogResult.No)
                    {
                        using(var picker=new FolderBrowserDialog())
                        {
                            picker.Description="اختار مجلد التثبيت المحلي. خصص مجلد منفصل لآياتي.";
                            if(picker.ShowDialog()!=DialogResult.OK)return 0;
                            // A fixed subfolder is added to the picked folder so the install does
                            // not mix with other files.
                            selected=Path.Combine(picker.SelectedPath,"Melretro Studio");
                            install=new Install(selected);
                        }
                    }
                    using(var window=new SetupWindow(install)){if(window.ShowDialog()!=DialogResult.OK)return 0;}
                    // The location is saved only after setup succeeds, and a failed save is
                    // ignored.
                    try{File.WriteAllText(beside,selected,Encoding.UTF8);}catch(IOException){}catch(UnauthorizedAccessException){}
                }
                install.Open();
                return 0;
            }
            catch(Exception e)
            {
                // In headless mode the full exception goes to setup-error.txt in the target folder
                // instead of a message box; both paths return 1.
                if(args.Length==2){try{File.WriteAllText(Path.Combine(args[1],"setup-error.txt"),e.ToString(),Encoding.UTF8);}catch(IOException){}catch(UnauthorizedAccessException){}}
                else MessageBox.Show(e.Message,"آياتي — تعذّر التشغيل",MessageBoxButtons.OK,MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}

/*
 * Installs pending payload files from zipped pack parts listed in a versioned catalog, and
 * replaces the launcher executable with a newer build. InstallFullPacks fetches the catalog index,
 * ParseFullPackCatalog assigns every pending file to a part by SHA-1, and worker threads download
 * each part, check its SHA-256 and extract its files through ApplyFullPackFile, journaling each
 * installed file. Files that could not be installed are returned to the caller. The self-update
 * spans three processes: TryStartLauncherUpdate stages and starts a verified copy,
 * ApplyLauncherUpdate in that copy swaps ATLauncher_NX.exe and restarts it, and
 * FinishLauncherUpdate deletes the staged copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

partial class ATLauncherNX {
    // NXFULLPACK1
    // P <part ZIP> <bytes> <SHA-256>
    // F <SHA-1> <part ZIP>
    private static List<FullPackPart> ParseFullPackCatalog(string text,string version,List<FullFile> todo){
        // Parts are keyed by name and files by SHA-1, ignoring case. A duplicate name or hash
        // makes Add throw ArgumentException rather than InvalidDataException.
        Dictionary<string,FullPackPart> packs=new Dictionary<string,FullPackPart>(StringComparer.Ordinal);
        Dictionary<string,FullPackPart> byHash=new Dictionary<string,FullPackPart>(StringComparer.OrdinalIgnoreCase);
        string[] lines=text.Split('\n');
        // The header must be exactly NXFULLPACK1, a tab and the requested version, so a catalog
        // built for another version is rejected before any row is read.
        if(lines.Length<2||lines[0].TrimEnd('\r')!="NXFULLPACK1\t"+version)throw new InvalidDataException("Packed catalog has a different version.");
        // The patterns accept only uppercase hex: 64 digits for part SHA-256 and 40 for file
        // SHA-1.
        Regex packName=new Regex("^[0-9]{4,8}\\.zip$");Regex sha=new Regex("^[0-9A-F]{64}$");Regex fileSha=new Regex("^[0-9A-F]{40}$");
        foreach(string raw in lines.Skip(1)){
            string line=raw.TrimEnd('\r');if(line.Length==0)continue;
            string[] f=line.Split('\t');long size;
            // NumberStyles.None rejects signs and spaces, and the size must be 1 to 68,157,440
            // bytes (65 MiB). An F row must come after the P row of its part, because the part is
            // looked up at that point.
            if(f.Length==4&&f[0]=="P"&&packName.IsMatch(f[1])&&sha.IsMatch(f[3])&&long.TryParse(f[2],NumberStyles.None,CultureInfo.InvariantCulture,out size)&&size>0&&size<=(65L<<20))packs.Add(f[1],new FullPackPart{Name=f[1],Size=size,Hash=f[3]});
            else if(f.Length==3&&f[0]=="F"&&fileSha.IsMatch(f[1])&&packs.ContainsKey(f[2]))byHash.Add(f[1],packs[f[2]]);
            else throw new InvalidDataException("Invalid packed catalog row.");
        }
        foreach(FullFile f in todo){FullPackPart p;if(!byHash.TryGetValue(f.Sha,out p))throw new InvalidDataException("Packed catalog lacks "+f.Rel);p.Files.Add(f);}
        // Parts with no pending files are dropped. The ordinal sort compares characters, so
        // 10000.zip sorts before 9999.zip.
        return packs.Values.Where(p=>p.Files.Count>0).OrderBy(p=>p.Name,StringComparer.Ordinal).ToList();
    }
    private static void ApplyFullPackFile(string root,ZipArchive archive,FullFile f,string backups){
        string final=LauncherInstall.PayloadPath(root,f.Rel);
        // A file marked Once is kept whenever it exists. Any other file is skipped only if its
        // length and SHA-1 already match.
        if(File.Exists(final)&&(f.Once||new FileInfo(final).Length==f.Size&&Sha1(final)==f.Sha))return;
        // Zip entries are named by the file's SHA-1, and the declared length must match before any
        // bytes are written.
        ZipArchiveEntry entry=archive.GetEntry(f.Sha);if(entry==null||entry.Length!=f.Size)throw new InvalidDataException("Wrong packed file length: "+f.Rel);
        // Extraction goes to a unique .part sibling, so a failed or partial write never touches
        // the live file.
        LauncherFiles.MakeDirectory(root,Path.GetDirectoryName(final));string staged=LauncherFiles.Unique(final,".part");
        try{
            using(Stream input=entry.Open())using(FileStream output=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                long left=f.Size;byte[] b=new byte[65536];
                // Copies exactly f.Size bytes. A zero-byte read before that point means the entry
                // is truncated.
                while(left>0){int n=input.Read(b,0,(int)Math.Min(left,b.Length));if(n==0)throw new InvalidDataException("Truncated packed file: "+f.Rel);output.Write(b,0,n);left-=n;}
                // Any byte left after the declared size rejects the entry.
                if(input.ReadByte()!=-1)throw new InvalidDataException("Oversized packed file: "+f.Rel);
            }
            if(Sha1(staged)!=f.Sha)throw new InvalidDataException("Wrong packed file hash: "+f.Rel);
            // An existing file is swapped through LauncherFiles.Replace with the backups folder. A
            // new file is simply moved into place.
            if(File.Exists(final))LauncherFiles.Replace(root,staged,final,backups);else File.Move(staged,final);
        }finally{if(File.Exists(staged))File.Delete(staged);}
    }
    private static List<FullFile> InstallFullPacks(string root,string version,string mirror,List<FullFile> todo){
        if(todo.Count==0)return todo;
        string packsUrl=Environment.GetEnvironmentVariable("AO_FULL_PACKS");
        // Setting AO_FULL_PACKS turns on rehearsal mode: packs come from that URL, and any index
        // failure or leftover file throws instead of falling back.
        bool rehearsal=!string.IsNullOrEmpty(packsUrl);
        string baseUrl=rehearsal?packsUrl.TrimEnd('/')+"/":mirror+"/nx/"+variant+"/fullpacks/"+version+"/";
        string indexText;int code=HttpGet(baseUrl+"index.txt"+NoCache(),60000,out indexText);
        if(code!=200){
            if(rehearsal)throw new IOException("Packed rehearsal index unavailable: "+code);
            return todo;
        }
        List<FullPackPart> parts;
        try{parts=ParseFullPackCatalog(indexText,version,todo);}
        catch(Exception e){LauncherDiagnostics.Record("full-packs",e.ToString());if(rehearsal)throw;return todo;}
        string work=LauncherPaths.Inside(root,"nxfull/packs/"+version);string backups=LauncherPaths.Inside(root,"nxfull/backups");
        // next starts at -1, so the first Interlocked.Increment hands out index 0. The gate object
        // guards both remaining and the journal.
        LauncherFiles.MakeDirectory(root,work);int next=-1;List<FullFile> remaining=new List<FullFile>();object gate=new object();
        // The journal is opened in append mode with UTF-8 and no byte-order mark. AutoFlush pushes
        // each line to the file stream as soon as it is written.
        using(var journal=new StreamWriter(new FileStream(LauncherPaths.Inside(root,FullDone),FileMode.Append,FileAccess.Write,FileShare.Read),new UTF8Encoding(false))) {
            journal.AutoFlush=true;List<Thread> workers=new List<Thread>();
            for(int t=0;t<Math.Min(FullPackThreads,parts.Count);t++){
                ThreadStart run=delegate {
                    while(true){
                        // Each part is claimed by exactly one thread. A thread exits once the
                        // counter passes the last index.
                        int index=Interlocked.Increment(ref next);if(index>=parts.Count)return;FullPackPart part=parts[index];
                        string local=Path.Combine(work,part.Name);string partial=local+".partial";int installed=0;
                        try{
                            LauncherPaths.CheckAbsolute(local);LauncherPaths.CheckAbsolute(partial);
                            // A part zip left by an earlier run is reused if its size and SHA-256
                            // still match. Otherwise it is downloaded again.
                            if(!File.Exists(local)||new FileInfo(local).Length!=part.Size||FullPackSHA256(local)!=part.Hash){
                                if(File.Exists(partial))File.Delete(partial);
                                // A failed download or a SHA-256 mismatch throws, which sends
                                // every file of the part to remaining.
                                if(!fullPackNetwork.Download(baseUrl+part.Name,partial,part.Size,null,2,local)||FullPackSHA256(partial)!=part.Hash)throw new IOException("Invalid ZIP part "+part.Name);
                                // The verified download replaces any stale part file only after
                                // the hash check passes.
                                if(File.Exists(local))File.Delete(local);File.Move(partial,local);
                            }
                            using(ZipArchive archive=ZipFile.OpenRead(local))foreach(FullFile f in part.Files){
                                ApplyFullPackFile(root,archive,f,backups);
                                // Each file is journaled only after it has been applied, as a line
                                // of SHA-1, size and relative path separated by tabs.
                                lock(gate)journal.WriteLine(f.Sha+"\t"+f.Size+"\t"+f.Rel);
                                // The form is repainted once every 50 files, counted across all
                                // threads.
                                installed++;Interlocked.Add(ref doneBytes,f.Size);if(Interlocked.Increment(ref doneFiles)%50==0)Safe(delegate{form.Invalidate();});
                            }
                            // The zip is deleted only after all its files are applied. On failure
                            // it stays in place for a later run to reuse.
                            File.Delete(local);
                        }catch(Exception e){
                            LauncherDiagnostics.Record("full-packs",part.Name+": "+e);
                            // Only files not yet applied are added. For example, if the third of
                            // five files fails, installed is 2 and the files at indexes 2 to 4 are
                            // added.
                            lock(gate)for(int i=installed;i<part.Files.Count;i++)remaining.Add(part.Files[i]);
                        }finally{try{if(File.Exists(partial))File.Delete(partial);}catch{}}
                    }
                };
                Thread worker=new Thread(run){IsBackground=true};workers.Add(worker);worker.Start();
            }
            // Join waits for every worker before the journal is disposed and remaining is read.
            foreach(Thread worker in workers)worker.Join();
        }
        if(rehearsal&&remaining.Count>0)throw new IOException("Packed rehearsal paused with "+remaining.Count+" files remaining.");
        return remaining;
    }
    /// <summary>
    /// Downloads at most limit bytes with redirects disabled and the cache bypassed. The limit is
    /// checked against Content-Length and again while reading, and the 15-second wall budget is
    /// checked after each read.
    /// </summary>
    private static byte[] ReadLauncherUpdate(string relative,int limit){
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(LauncherDownload+relative);
        request.AllowAutoRedirect=false;request.Timeout=5000;request.ReadWriteTimeout=5000;
        request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.BypassCache);
        using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
        using(Stream stream=response.GetResponseStream())
        using(MemoryStream memory=new MemoryStream()){
            // A missing Content-Length (-1) passes this check. Because redirects are disabled, a
            // 3xx response arrives here and is rejected.
            if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>limit)throw new IOException("Unexpected launcher update response.");
            byte[] buffer=new byte[65536];int n;Stopwatch wall=Stopwatch.StartNew();
            while((n=stream.Read(buffer,0,buffer.Length))>0){
                if(memory.Length+n>limit||wall.ElapsedMilliseconds>15000)throw new IOException("Launcher update response exceeds its bounds.");
                memory.Write(buffer,0,n);
            }
            return memory.ToArray();
        }
    }
    /// <summary>
    /// Returns true only after the staged updater process has started. Any failure is recorded, the
    /// staged file is removed, and false is returned.
    /// </summary>
    private static bool TryStartLauncherUpdate(string root){
        string staged=null;
        try{
            string executingPath=Assembly.GetExecutingAssembly().Location;
            if(!Path.GetFileName(executingPath).Equals("ATLauncher_NX.exe",StringComparison.OrdinalIgnoreCase))return false;
            string version=Encoding.ASCII.GetString(ReadLauncherUpdate("launcher-version.txt",256)).Trim();
            Match match=Regex.Match(version,"^NXLAUNCHER1\\t([0-9]{1,8})\\t([0-9A-F]{64})$");
            // The remote number must be strictly greater than LauncherVersion with its first
            // character dropped. For example, remote 23 against local 22 proceeds, and 22 against
            // 22 returns false.
            if(!match.Success||int.Parse(match.Groups[1].Value,CultureInfo.InvariantCulture)<=int.Parse(LauncherVersion.Substring(1),CultureInfo.InvariantCulture))return false;
            string hash=match.Groups[2].Value;byte[] executable=ReadLauncherUpdate("launcher/"+hash.ToLowerInvariant()+"/ATLauncher_NX.exe",LauncherMaxBytes);
            // The Guid in "N" format gives 32 lowercase hex digits, which is the name pattern that
            // ApplyLauncherUpdate and FinishLauncherUpdate require.
            staged=LauncherPaths.Inside(root,"ATLauncher_NX.update-"+Guid.NewGuid().ToString("N")+".exe");
            // Flush(true) forces the bytes to disk before the file is hashed and started.
            using(FileStream output=LauncherFiles.CreateNew(staged)){output.Write(executable,0,executable.Length);output.Flush(true);}
            if(LauncherFiles.Hash(staged,false)!=hash)throw new IOException("Launcher update hash mismatch.");
            using(Process current=Process.GetCurrentProcess()){
                // Passing both the process id and the UTC start ticks lets the updater tell this
                // process apart from a later process that reuses the same id.
                string args="--apply-launcher-update "+current.Id.ToString(CultureInfo.InvariantCulture)+" "+current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)+" "+hash;
                using(Process updater=Process.Start(new ProcessStartInfo(staged,args){WorkingDirectory=root,UseShellExecute=false})){
                    if(updater==null)throw new IOException("Launcher update process did not start.");
                }
            }
            return true;
        }catch(Exception e){
            LauncherDiagnostics.Record("launcher-update",e.Message);
            try{if(staged!=null&&File.Exists(staged))File.Delete(staged);}catch{}
            return false;
        }
    }
    private static void ApplyLauncherUpdate(string[] args){
        string executingPath=Assembly.GetExecutingAssembly().Location;string root=LauncherPaths.Root(Path.GetDirectoryName(executingPath));
        // Does nothing unless it is running as a staged update copy and receives a well-formed
        // hash.
        if(args.Length!=4||!Regex.IsMatch(Path.GetFileName(executingPath),"^ATLauncher_NX\\.update-[a-f0-9]{32}\\.exe$")||!Regex.IsMatch(args[3],"^[0-9A-F]{64}$"))return;
        string final=LauncherPaths.Inside(root,"ATLauncher_NX.exe");string staged=LauncherFiles.Unique(final,".nxnew");
        try{
            int pid=int.Parse(args[1],CultureInfo.InvariantCulture);long started=long.Parse(args[2],CultureInfo.InvariantCulture);
            Process old=null;try{old=Process.GetProcessById(pid);}catch(ArgumentException){}
            // Waits up to 15 seconds, and only when the pid and start time identify the original
            // launcher.
            if(old!=null)using(old){if(!old.HasExited&&old.StartTime.ToUniversalTime().Ticks==started&&!old.WaitForExit(15000))throw new IOException("Previous launcher is still running.");}
            // The running copy is copied rather than moved, because its own executable is in use.
            File.Copy(executingPath,staged);
            if(LauncherFiles.Hash(staged,false)!=args[3])throw new IOException("Staged launcher hash mismatch.");
            LauncherFiles.Replace(root,staged,final,LauncherPaths.Inside(root,"nxlauncher-backup"));
        }catch(Exception e){LauncherDiagnostics.Record("launcher-update",e.Message);}
        finally{try{if(File.Exists(staged))File.Delete(staged);}catch{}}
        // Restarts ATLauncher_NX.exe even after a failed swap, passing the staged name so the new
        // launcher can delete it.
        try{Process.Start(new ProcessStartInfo(final,"--launcher-updated "+Path.GetFileName(executingPath)){WorkingDirectory=root,UseShellExecute=false});}
        catch(Exception e){LauncherDiagnostics.Record("launcher-update",e.Message);}
    }
    private static string InstallLauncherFromPatch(string root){
        string current=Assembly.GetExecutingAssembly().Location;
        // Returns null unless running as ATLauncher_NX_Upgrade.exe.
        if(!Path.GetFileName(current).Equals("ATLauncher_NX_Upgrade.exe",StringComparison.OrdinalIgnoreCase))return null;
        string final=LauncherPaths.Inside(root,"ATLauncher_NX.exe");
        // Repairs an interrupted first upgrade without ever replacing the newer updater copy.
        if(!File.Exists(final)||FileVersionInfo.GetVersionInfo(final).FileMajorPart<22){
            string staged=LauncherFiles.Unique(final,".nxnew");
            try{File.Copy(current,staged);LauncherFiles.Replace(root,staged,final,LauncherPaths.Inside(root,"nxlauncher-backup"));}
            finally{if(File.Exists(staged))File.Delete(staged);}
        }
        return final;
    }
    private static bool FinishLauncherUpdate(string[] args,string root){
        // Returns true for a valid finish request even if the delete fails, since that failure is
        // ignored.
        if(args.Length!=2||args[0]!="--launcher-updated"||!Regex.IsMatch(args[1],"^ATLauncher_NX\\.update-[a-f0-9]{32}\\.exe$"))return false;
        try{File.Delete(LauncherPaths.Inside(root,args[1]));}catch{}
        return true;
    }
}

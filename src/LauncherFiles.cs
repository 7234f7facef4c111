/*
 * Supplies root-confined file primitives for updates: unique staging names, write-through
 * creation, deletion, uppercase hex digests and a replace that keeps a backup. WriteText stages
 * text beside the destination and calls Replace, which flushes it, records its SHA-256, swaps it
 * in and rehashes the destination to confirm.
 */
using System;
using System.IO;
using System.Security.Cryptography;
internal static class LauncherFiles {
 /// <summary>
 /// Example: target a.txt with suffix .writing gives a.txt.writing.&lt;32 hex digits&gt;, so
 /// stagings never collide.
 /// </summary>
 public static string Unique(string target, string suffix){target=LauncherPaths.CheckAbsolute(target);return LauncherPaths.CheckAbsolute(target+suffix+"."+Guid.NewGuid().ToString("N"));}
 /// <summary>
 /// CreateNew throws if the file already exists; WriteThrough bypasses the OS write cache.
 /// </summary>
 public static FileStream CreateNew(string path){path=LauncherPaths.CheckAbsolute(path);return new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough);}
 public static void MakeDirectory(string root,string path){path=LauncherPaths.Checked(root,path);Directory.CreateDirectory(path);LauncherPaths.Checked(root,path);}
 public static void DeleteFile(string root,string path){path=LauncherPaths.Checked(root,path);if(File.Exists(path))File.Delete(path);}
 /// <summary>
 /// Children go first so each is re-checked against the root; the final non-recursive delete fails
 /// if anything remains.
 /// </summary>
 public static void DeleteTree(string root,string path){path=LauncherPaths.Checked(root,path);if(!Directory.Exists(path))return;foreach(string child in Directory.GetFileSystemEntries(path)){LauncherPaths.Checked(root,child);if((File.GetAttributes(child)&FileAttributes.Directory)!=0)DeleteTree(root,child);else DeleteFile(root,child);}LauncherPaths.Checked(root,path);Directory.Delete(path,false);}
 /// <summary>
 /// Uppercase hex without dashes: 40 characters for SHA-1, 64 for SHA-256.
 /// </summary>
 public static string Hash(string path,bool sha1){path=LauncherPaths.CheckAbsolute(path);using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(HashAlgorithm algorithm=sha1?(HashAlgorithm)SHA1.Create():SHA256.Create())return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-","");}
 public static void Replace(string root,string temporary,string destination,string backupDirectory){
  // Staging beside the destination keeps File.Replace and File.Move on one volume.
  temporary=LauncherPaths.Checked(root,temporary);destination=LauncherPaths.Checked(root,destination);if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(temporary)),Path.GetDirectoryName(Path.GetFullPath(destination)),StringComparison.OrdinalIgnoreCase))throw new IOException("Replacement must be staged in the destination directory.");
  using(FileStream flush=new FileStream(temporary,FileMode.Open,FileAccess.ReadWrite,FileShare.None))flush.Flush(true);
  string expected=Hash(temporary,false);
  if(File.Exists(destination)){
   MakeDirectory(root,backupDirectory);
   string oldDigest=Hash(destination,false);
   for(int attempt=0;;attempt++){
    string backup=LauncherPaths.Checked(root,Path.Combine(backupDirectory,Guid.NewGuid().ToString("N")+".original"));
    if(!string.Equals(Path.GetPathRoot(destination),Path.GetPathRoot(backup),StringComparison.OrdinalIgnoreCase))throw new IOException("Backup must be on the destination volume.");
    temporary=LauncherPaths.Checked(root,temporary);destination=LauncherPaths.Checked(root,destination);LauncherPaths.Checked(root,backup);
    try{File.Replace(temporary,destination,backup,false);break;}
    catch(IOException error){
     int code=error.HResult&0xFFFF;
     // Retries only sharing (32) or lock (33) violations, at most three attempts with 100 then 200
     // ms waits, and only while the staged file remains and the destination is unchanged.
     if(attempt>=2||(code!=32&&code!=33)||!File.Exists(temporary)||Hash(destination,false)!=oldDigest)throw;
     System.Threading.Thread.Sleep(100*(attempt+1));
    }
   }
  }else{temporary=LauncherPaths.Checked(root,temporary);destination=LauncherPaths.Checked(root,destination);File.Move(temporary,destination);}
  if(Hash(destination,false)!=expected)throw new IOException("Replacement verification failed; recovery journal retained.");
 }
 public static void WriteText(string root,string destination,string text,string backupDirectory){
  string temporary=Unique(destination,".writing");
  // UTF-8 without a byte-order mark; the finally removes the staging file if Replace threw before
  // consuming it.
  try{using(FileStream stream=CreateNew(temporary)){byte[] bytes=new System.Text.UTF8Encoding(false).GetBytes(text);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}Replace(root,temporary,destination,backupDirectory);}
  finally{if(File.Exists(temporary))DeleteFile(root,temporary);}
 }
}

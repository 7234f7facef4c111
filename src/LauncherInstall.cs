/*
 * Records an in-progress update in a five-line journal at the root marker so an interrupted
 * package install or file verification can be detected and finished. BeginPack or BeginVerify
 * writes the journal before files change, and BackupDirectory and CommitVersion refuse to run
 * without it. RecoverIfComplete deletes the journal only once the disk matches the recorded
 * package or manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
internal sealed class InstallRecord{public string Mode,Version,Hash,Cache;}
internal static class LauncherInstall {
 public const string Marker="nxinstall.pending";
 static string MarkerPath(string root){return LauncherPaths.Inside(root,Marker);}
 /// <summary>
 /// Any failure while probing counts as pending, so an unreadable state is never treated as clean.
 /// </summary>
 public static bool IsPending(string root){try{return File.Exists(MarkerPath(root))||Directory.Exists(MarkerPath(root));}catch{return true;}}
 /// <summary>
 /// Lines are NXINSTALL1, PACK or VERIFY, version (dotted triple for PACK, empty for VERIFY),
 /// uppercase hash (40-hex SHA-1 for PACK, 64-hex SHA-256 for VERIFY), then a cache path that must
 /// resolve inside root. A directory at the marker path is rejected, not read as absent.
 /// </summary>
 public static InstallRecord Read(string root){string path=MarkerPath(root);if(!File.Exists(path)){if(Directory.Exists(path))throw new InvalidDataException("Invalid installation journal.");return null;}string[] lines=File.ReadAllLines(path,Encoding.UTF8);if(lines.Length!=5||lines[0]!="NXINSTALL1"||(lines[1]!="PACK"&&lines[1]!="VERIFY")||!Regex.IsMatch(lines[3],lines[1]=="PACK"?"^[0-9A-F]{40}$":"^[0-9A-F]{64}$"))throw new InvalidDataException("Invalid installation journal; verify/recover before playing.");if(lines[1]=="PACK"&&!Regex.IsMatch(lines[2],@"^[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}$"))throw new InvalidDataException("Invalid journal version.");LauncherPaths.Inside(root,lines[4]);return new InstallRecord{Mode=lines[1],Version=lines[2],Hash=lines[3],Cache=lines[4]};}
 static void Save(string root,InstallRecord record){LauncherFiles.WriteText(root,MarkerPath(root),"NXINSTALL1\n"+record.Mode+"\n"+record.Version+"\n"+record.Hash+"\n"+record.Cache+"\n",root);}
 public static void BeginPack(string root,string version,string hash,string zip){
  zip=LauncherPaths.Checked(root,zip);if(LauncherFiles.Hash(zip,true)!=hash)throw new InvalidDataException("Recovery package digest mismatch.");
  // Cache is the zip's path relative to root with forward slashes, e.g. nxupdate/p.zip.
  InstallRecord existing=Read(root);string cache=Path.GetFullPath(zip).Substring(LauncherPaths.Root(root).Length+1).Replace('\\','/');
  // An identical journal means the same package is being resumed, so nothing is rewritten; any
  // other journal blocks a new one.
  if(existing!=null){if(existing.Mode!="PACK"||existing.Version!=version||existing.Hash!=hash||existing.Cache!=cache)throw new InvalidDataException("A previous update must be recovered first.");return;}
  Save(root,new InstallRecord{Mode="PACK",Version=version,Hash=hash,Cache=cache});
 }
 /// <summary>
 /// Backups go in a backups folder beside the cached file, e.g. nxupdate/verify_&lt;id&gt;/backups
 /// for a verify journal.
 /// </summary>
 public static string BackupDirectory(string root){InstallRecord existing=Read(root);if(existing==null)throw new InvalidOperationException("Installation journal required before file changes.");string backup=Path.Combine(Path.GetDirectoryName(LauncherPaths.Inside(root,existing.Cache)),"backups");LauncherFiles.MakeDirectory(root,backup);return backup;}
 /// <summary>
 /// Matches case-insensitively on the file name in any folder, plus anything under nxupdate/ after
 /// leading slashes are trimmed.
 /// </summary>
 public static bool ProtectedDelete(string relative){string path=relative.Replace('\\','/').TrimStart('/');string name=Path.GetFileName(path).ToLowerInvariant();return path.StartsWith("nxupdate/",StringComparison.OrdinalIgnoreCase)||name==Marker||name=="atlauncher_nx.exe"||name=="nxversion.txt"||name=="nxvariant.txt"||name=="nxmirrors.txt"||name=="serverip.ndt";}
 public static string PayloadPath(string root,string relative){string normalized=relative.Replace('\\','/');if(normalized.Equals(Marker,StringComparison.OrdinalIgnoreCase)||normalized.Equals("nxupdate",StringComparison.OrdinalIgnoreCase)||normalized.StartsWith("nxupdate/",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("A package cannot overwrite updater recovery state.");return LauncherPaths.Inside(root,relative);}
 static IEnumerable<string[]> ManifestRows(string root,string text){
  string[] lines=text.TrimStart('\uFEFF').Replace("\r\n","\n").Split('\n');
  // Rows are tab-separated SHA-1 hex, non-negative byte length and relative path; the iterator is
  // lazy, so an invalid row throws only when enumeration reaches it.
  for(int n=0;n<lines.Length;n++){string raw=lines[n];string line=raw.Trim();if(line.Length==0||line.StartsWith("#"))continue;string[] fields=line.Split('\t');long length;if(fields.Length<3||!Regex.IsMatch(fields[0].Trim(),"^[0-9a-fA-F]{40}$")||!long.TryParse(fields[1],out length)||length<0)throw new InvalidDataException("Invalid repair manifest.");PayloadPath(root,fields[2].Trim());yield return fields;}
 }
 public static void BeginVerify(string root,string manifest){
  // Counting every row first rejects a bad manifest before any state is written; an empty manifest
  // is a no-op unless a journal is pending. The manifest is copied under a fresh
  // nxupdate/verify_<GUID> folder and its SHA-256 journaled, so later changes make recovery fail.
  int rows=0;foreach(string[] row in ManifestRows(root,manifest))rows++;if(rows==0){if(IsPending(root))throw new InvalidDataException("A complete repair manifest is required for recovery.");return;}InstallRecord existing=Read(root);if(existing!=null&&existing.Mode=="PACK")throw new InvalidDataException("Resume the interrupted package before file verification.");string cache="nxupdate/verify_"+Guid.NewGuid().ToString("N")+"/manifest.txt";string path=LauncherPaths.Inside(root,cache);LauncherFiles.MakeDirectory(root,Path.GetDirectoryName(path));LauncherFiles.WriteText(root,path,manifest,Path.GetDirectoryName(path));Save(root,new InstallRecord{Mode="VERIFY",Version="",Hash=LauncherFiles.Hash(path,false),Cache=cache});
 }
 static bool ManifestMatches(string root,string text){foreach(string[] row in ManifestRows(root,text)){string path=PayloadPath(root,row[2].Trim());if(!File.Exists(path)||new FileInfo(path).Length!=long.Parse(row[1])||LauncherFiles.Hash(path,true)!=row[0].Trim().ToUpperInvariant())return false;}return true;}
 static string HashEntry(ZipArchiveEntry entry){using(Stream stream=entry.Open())using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
 /// <summary>
 /// A pack is complete only when nxversion.txt already holds the journal version, so CommitVersion
 /// must run before recovery can succeed; the zip itself must still match its SHA-1.
 /// </summary>
 static bool PackMatches(string root,InstallRecord record,string zip){string versionPath=LauncherPaths.Inside(root,"nxversion.txt");if(!File.Exists(versionPath)||File.ReadAllText(versionPath).Trim()!=record.Version||LauncherFiles.Hash(zip,true)!=record.Hash)return false;using(ZipArchive archive=ZipFile.OpenRead(zip))foreach(ZipArchiveEntry entry in archive.Entries){if(entry.FullName.EndsWith("/"))continue;string path=LauncherPaths.Inside(root,entry.FullName);
  if(entry.FullName.Equals("nxversion.txt",StringComparison.OrdinalIgnoreCase))continue;
  // Every listed file that is not protected must already be gone.
  if(entry.FullName.Equals("nxdelete.txt",StringComparison.OrdinalIgnoreCase)){using(StreamReader reader=new StreamReader(entry.Open(),Encoding.UTF8))foreach(string raw in reader.ReadToEnd().Replace("\r\n","\n").Split('\n')){string victim=raw.Trim();if(victim.Length!=0&&!victim.StartsWith("#")&&!ProtectedDelete(victim)&&File.Exists(LauncherPaths.Inside(root,victim)))return false;}continue;} 
  // Other entries must exist with the same length and SHA-256 as in the archive.
  if(!File.Exists(path)||new FileInfo(path).Length!=entry.Length||LauncherFiles.Hash(path,false)!=HashEntry(entry))return false;}return true;}
 /// <summary>
 /// No journal counts as recovered; a missing cache file or any mismatch leaves the journal in
 /// place.
 /// </summary>
 public static bool RecoverIfComplete(string root){InstallRecord record=Read(root);if(record==null)return true;string cache=LauncherPaths.Inside(root,record.Cache);if(!File.Exists(cache))return false;bool complete=record.Mode=="PACK"?PackMatches(root,record,cache):LauncherFiles.Hash(cache,false)==record.Hash&&ManifestMatches(root,File.ReadAllText(cache,Encoding.UTF8));if(!complete)return false;LauncherFiles.DeleteFile(root,MarkerPath(root));return true;}
 public static void CommitVersion(string root,string version){LauncherFiles.WriteText(root,LauncherPaths.Inside(root,"nxversion.txt"),version,BackupDirectory(root));}
 /// <summary>
 /// Returns the staging path for the caller to install; on any failure the partial staging file is
 /// deleted before rethrowing.
 /// </summary>
 public static string Extract(string root,ZipArchiveEntry entry,string destination){destination=LauncherPaths.Checked(root,destination);LauncherPaths.CheckAbsolute(destination+".nxnew");string temporary=LauncherFiles.Unique(destination,".nxnew");try{using(Stream source=entry.Open())using(FileStream target=LauncherFiles.CreateNew(temporary)){source.CopyTo(target,65536);target.Flush(true);}return temporary;}catch{if(File.Exists(temporary))LauncherFiles.DeleteFile(root,temporary);throw;}}
}

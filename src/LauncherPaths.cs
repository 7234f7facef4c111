/*
 * Pins a selected install root to its final on-disk path and checks that update file paths stay
 * inside it with no links below it. Root opens the folder once, resolves its final name and caches
 * both the selected and resolved spellings in roots, keeping the handle open. Checked and Inside
 * build on Root, rewriting paths given under the selected spelling onto the resolved one;
 * CheckAbsolute reuses whatever roots are cached and otherwise checks from the drive root. Every
 * accepted path passes through Below, which refuses colon and NUL characters and any existing
 * reparse point between the boundary and the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

static class LauncherPaths {
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,
        uint creation,uint flags,IntPtr template);

    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,StringBuilder name,
        uint length,uint flags);

    /// <summary>
    /// Handle is stored only so the directory stays open; nothing here reads it again.
    /// </summary>
    sealed class RootInfo {
        public SafeFileHandle Handle;
        public string Final;
    }

    static readonly object rootLock=new object();
    private static readonly Dictionary<string,RootInfo> roots=
        new Dictionary<string,RootInfo>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trailing separators are dropped except for a bare root: C:\Games\ becomes C:\Games, while
    /// C:\ stays because trimming would leave the drive-relative C:.
    /// </summary>
    private static string Normalize(string path) {
        string full=Path.GetFullPath(path);
        return full.Length<=Path.GetPathRoot(full).Length ? full : full.TrimEnd(Path.DirectorySeparatorChar);
    }
    /// <summary>
    /// Matches whole components only: with root C:\Games, C:\Games\Data passes but C:\Games2 fails.
    /// A root already ending in a separator, such as C:\, gets none added.
    /// </summary>
    private static bool Under(string path,string root) {
        return path.Equals(root,StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar.ToString())?root
                :root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }

    public static string Root(string selected) {
        string key=Normalize(selected);
        lock(rootLock) {
            RootInfo known;
            if(roots.TryGetValue(key,out known))return known.Final;
            // BACKUP_SEMANTICS is what lets CreateFile open a directory rather than only files.
            SafeFileHandle handle=CreateFile(key,0x80,3,IntPtr.Zero,3,
                0x02000000,IntPtr.Zero); // OPEN_EXISTING + BACKUP_SEMANTICS
            if(handle.IsInvalid) {
                int error=Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error,"Cannot open the selected install root.");
            }
            try {
                StringBuilder name=new StringBuilder(512);
                uint size=GetFinalPathNameByHandle(handle,name,(uint)name.Capacity,0);
                // The API returns the length without the terminator when it fits, or the needed
                // size including it when the buffer is too small, so size ≥ capacity means retry
                // with a larger buffer; 0 means failure.
                if(size>=(uint)name.Capacity) {
                    name=new StringBuilder((int)size+1);
                    size=GetFinalPathNameByHandle(handle,name,(uint)name.Capacity,0);
                }
                if(size==0 || size>=(uint)name.Capacity) {
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Cannot resolve the selected install root.");
                }
                string final=name.ToString();
                // \\?\UNC\server\share becomes \\server\share, replacing the eight-character
                // prefix with two backslashes, and \\?\C:\Games becomes C:\Games.
                if(final.StartsWith("\\\\?\\UNC\\",StringComparison.OrdinalIgnoreCase))
                    final="\\\\"+final.Substring(8);
                else if(final.StartsWith("\\\\?\\",StringComparison.OrdinalIgnoreCase))
                    final=final.Substring(4);
                final=Normalize(final);
                RootInfo created=new RootInfo{Final=final,Handle=handle};
                // Both spellings map to one entry so CheckAbsolute recognizes paths given either
                // way; an existing entry under the final path is kept.
                roots[key]=created;
                if(!roots.ContainsKey(final))roots[final]=created;
                return final;
            } catch {
                handle.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Requires full to start with boundary. Checks each component below boundary in turn: boundary
    /// D:\Real and full D:\Real\Data\a.txt check D:\Real\Data, then D:\Real\Data\a.txt. Missing
    /// components are skipped, so files not yet created pass; full is returned unchanged.
    /// </summary>
    private static string Below(string full,string boundary) {
        string current=boundary;
        string rel=full.Substring(boundary.Length).TrimStart(Path.DirectorySeparatorChar);
        if(rel.IndexOf(':')>=0 || rel.IndexOf('\0')>=0)
            throw new InvalidDataException("Invalid file path.");
        foreach(string part in rel.Split(Path.DirectorySeparatorChar)) {
            if(part.Length==0)continue;
            current=Path.Combine(current,part);
            try {
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                    throw new InvalidDataException("An update path contains a link below the install root.");
            } catch(FileNotFoundException) {}
              catch(DirectoryNotFoundException) {}
        }
        return full;
    }
    /// <summary>
    /// The longest cached key containing the path wins, so a nested root takes precedence. Example:
    /// key C:\Link with final D:\Real maps C:\Link\Data\x to D:\Real\Data\x.
    /// </summary>
    public static string CheckAbsolute(string path) {
        string full=Path.GetFullPath(path);
        string cachedKey=null;
        RootInfo cached=null;
        lock(rootLock) {
            foreach(KeyValuePair<string,RootInfo> known in roots) {
                if(!Under(full,known.Key))continue;
                if(cachedKey==null || known.Key.Length>cachedKey.Length) {
                    cachedKey=known.Key;
                    cached=known.Value;
                }
            }
            if(cached!=null)
                return Below(cached.Final+full.Substring(cachedKey.Length),cached.Final);
        }
        // With no cached root, every component below the drive root is checked, so a link anywhere
        // on the path is refused.
        return Below(full,Path.GetPathRoot(full));
    }

    /// <summary>
    /// May throw Win32Exception from Root. A path already under the final root is kept; one under
    /// the selected spelling is rewritten onto the final root.
    /// </summary>
    public static string Checked(string root,string path) {
        string from=Normalize(root), to=Root(root), full=Path.GetFullPath(path);
        if(Under(full,from))full=to+full.Substring(from.Length);
        else if(!Under(full,to))throw new InvalidDataException("Update path leaves the game folder.");
        return Below(full,to);
    }
    /// <summary>
    /// Accepts only relative paths of plain names; both slash kinds count as separators, so
    /// Data/maps/a.map and Data\maps\a.map give the same result.
    /// </summary>
    public static string Inside(string root,string relative) {
        if(String.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':')>=0
            || relative.IndexOf('\0')>=0)
            throw new InvalidDataException("Invalid update path.");
        relative=relative.Replace('/',Path.DirectorySeparatorChar).Replace('\\',Path.DirectorySeparatorChar);
        foreach(string part in relative.Split(Path.DirectorySeparatorChar)) {
            // . and .. are refused outright, not resolved, so even a/../b, which stays inside, is
            // rejected.
            if(part==".." || part==".")throw new InvalidDataException("Update path leaves the game folder.");
        }
        return Checked(root,Path.Combine(Path.GetFullPath(root),relative));
    }
}

/*
 * Writes timestamped launcher log lines to a size-capped file and builds a detailed record when
 * starting an executable fails. Record is the only writer: it rotates the log once it reaches
 * MaxLog and swallows every error, returning null instead of the path. LaunchFailure gathers the
 * target's full path, error codes, SHA-256, zone mark and a WinVerifyTrust verdict from
 * SignatureStatus, then passes the text to Record under the launch category. SignatureStatus
 * copies TrustFile and the path into unmanaged memory for the call and frees them in its finally
 * block.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

static class LauncherDiagnostics {
    /// <summary>
    /// Rotation threshold of 256 × 1024 = 262144 bytes; the size is checked before appending, so
    /// the current file can exceed it by one entry.
    /// </summary>
    const long MaxLog=256L*1024;
    /// <summary>
    /// Serializes rotation and append among threads of this process only; other processes writing
    /// the same file are not covered.
    /// </summary>
    static readonly object sync=new object();

    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct TrustFile {
        public uint size;
        public IntPtr path;
        public IntPtr file;
        public IntPtr subject;
    }
    /// <summary>
    /// Field order mirrors WINTRUST_DATA; action stays 0, so no state handle is kept that would
    /// need a closing call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData {
        public uint size;
        public IntPtr policy;
        public IntPtr sip;
        public uint ui;
        public uint revocation;
        public uint choice;
        public IntPtr info;
        public uint action;
        public IntPtr state;
        public IntPtr url;
        public uint flags;
        public uint context;
    }
    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr window,ref System.Guid action,ref TrustData data);

    static string LogPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AtlanticaNX","Logs","launcher.log");
    }
    /// <summary>
    /// Returns the file written to, or null when any step fails, including creating the folder or
    /// rotating. Each line is the UTC time in round-trip "o" format followed by " [category]
    /// message".
    /// </summary>
    public static string Record(string category,string message,string directory=null) {
        try {
            string file=directory==null ? LogPath() : Path.Combine(directory,"launcher.log");
            lock(sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // One older generation is kept: an existing .previous is deleted first because
                // File.Move fails when its target exists.
                if(File.Exists(file) && new FileInfo(file).Length>=MaxLog) {
                    string previous=file+".previous";
                    if(File.Exists(previous))File.Delete(previous);
                    File.Move(file,previous);
                }
                File.AppendAllText(file,DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)
                    +" ["+category+"] "+message+Environment.NewLine,new UTF8Encoding(false));
            }
            return file;
        } catch { return null; }
    }

    /// <summary>
    /// Revocation is not checked and URL retrieval is limited to the cache, so the verdict reflects
    /// locally cached data only.
    /// </summary>
    public static string SignatureStatus(string executable) {
        const int NoSignature=-2146762496; // TRUST_E_NOSIGNATURE
        IntPtr filePointer=IntPtr.Zero;
        IntPtr infoPointer=IntPtr.Zero;
        try {
            // TrustFile carries the path as a raw pointer, so this block must stay allocated until
            // WinVerifyTrust returns.
            filePointer=Marshal.StringToCoTaskMemUni(executable);
            TrustFile file=new TrustFile{size=(uint)Marshal.SizeOf(typeof(TrustFile)),path=filePointer};
            infoPointer=Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(file,infoPointer,false);
            TrustData data=new TrustData{
                size=(uint)Marshal.SizeOf(typeof(TrustData)),
                ui=2, // WTD_UI_NONE
                revocation=1, // WTD_REVOKE_NONE
                choice=1, // WTD_CHOICE_FILE
                info=infoPointer,
                flags=0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            Guid action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            int result=WinVerifyTrust(new IntPtr(-1),ref action,ref data);
            string verdict=result==0?"ValidCached":result==NoSignature?"NotSigned":"VerificationError";
            // X8 prints the int's two's-complement bits, so NoSignature (-2146762496) appears as
            // 0x800B0100.
            return verdict+" (WinVerifyTrust/cache-only 0x"+result.ToString("X8",CultureInfo.InvariantCulture)+")";
        } catch(Exception ex) {
            // Any failure to load or call the API yields Unavailable with the exception's type
            // name instead of throwing.
            return "Unavailable ("+ex.GetType().Name+")";
        } finally {
            if(infoPointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(infoPointer);
            if(filePointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(filePointer);
        }
    }

    /// <summary>
    /// Path.GetFullPath runs outside any try, so a path it rejects throws before anything is
    /// logged; each later probe falls back to an "unavailable" field instead.
    /// </summary>
    public static string LaunchFailure(string executable,Exception exception,string directory=null) {
        StringBuilder message=new StringBuilder();
        message.Append("target=").Append(Path.GetFullPath(executable));
        Win32Exception native=exception as Win32Exception;
        if(native!=null)message.Append("; win32=").Append(native.NativeErrorCode);
        message.Append("; hresult=0x").Append(exception.HResult.ToString("X8",CultureInfo.InvariantCulture));
        try {
            // FileShare.ReadWrite lets the hash be read while another process still has the file
            // open for writing.
            using(FileStream stream=new FileStream(executable,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            using(SHA256 digest=SHA256.Create())
                message.Append("; sha256=").Append(BitConverter.ToString(digest.ComputeHash(stream)).Replace("-",""));
        } catch { message.Append("; sha256=unavailable"); }
        // Reads the Zone.Identifier alternate data stream; only its first ZoneId= line is logged,
        // and a stream without one adds nothing.
        try {
            string zone=File.ReadAllText(executable+":Zone.Identifier");
            foreach(string raw in zone.Split('\n')) {
                string line=raw.Trim();
                if(line.StartsWith("ZoneId=",StringComparison.OrdinalIgnoreCase)) {
                    message.Append("; ").Append(line);
                    break;
                }
            }
        } catch(FileNotFoundException) { message.Append("; zone=not-present"); }
        catch { message.Append("; zone=unavailable"); }
        message.Append("; SignatureStatus=").Append(SignatureStatus(executable));
        message.AppendLine().Append(exception.ToString());
        return Record("launch",message.ToString(),directory);
    }
}

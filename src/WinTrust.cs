using System;
using System.Runtime.InteropServices;
internal static class WinTrust {
 [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
 static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Data data);
 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
 struct FileInfo { public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }
 [StructLayout(LayoutKind.Sequential)]
 struct Data { public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference; public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings; }
 public static int Verify(string path) {
  Guid a = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  var fi = new FileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(FileInfo)), pcwszFilePath = path };
  // Data holds only a pointer to FileInfo, so FileInfo is copied into unmanaged memory; the
  // finally block frees the marshalled path string and that block even if a call throws.
  IntPtr fp = Marshal.AllocHGlobal(Marshal.SizeOf(fi));
  try {
   Marshal.StructureToPtr(fi, fp, false);
   // UI choice 2 shows no dialog, revocation choice 1 checks the whole chain, union choice 1
   // selects the file pointer, state action 1 verifies and keeps state, and flag 0x80 checks
   // revocation on every certificate but the root.
   var d = new Data { cbStruct = (uint)Marshal.SizeOf(typeof(Data)), dwUIChoice = 2, fdwRevocationChecks = 1, dwUnionChoice = 1, pFile = fp, dwStateAction = 1, dwProvFlags = 0x80 };
   int r = WinVerifyTrust(IntPtr.Zero, ref a, ref d);
   // State action 2 releases the state the first call left in hWVTStateData; its result is ignored
   // so r still reports the verification.
   d.dwStateAction = 2; WinVerifyTrust(IntPtr.Zero, ref a, ref d);
   return r;
  } finally { Marshal.DestroyStructure(fp, typeof(FileInfo)); Marshal.FreeHGlobal(fp); }
 }
}

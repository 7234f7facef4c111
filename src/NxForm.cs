/*
 * A form that paints itself double-buffered and forwards DPI-change messages to
 * ATLauncherNX.OnDpiChanged.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class NxForm : Form {
    public NxForm() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT {
        public int L, T, R, B;
    }

    protected override void WndProc(ref Message m) {
        // The low word of WParam is the new horizontal DPI, and LParam points to the suggested
        // window RECT; returning here skips the Form's own handling of this message.
        if (m.Msg == 0x2E0) { // WM_DPICHANGED
            RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
            ATLauncherNX.OnDpiChanged((int)((long)m.WParam & 0xffff), Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
            return;
        }
        base.WndProc(ref m);
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelvaRex
{
    /// <summary>
    /// 向窗体发送消息。消息经 Control.WindowTarget 交给窗体的 WndProc，在窗体的线程上处理。
    /// </summary>
    internal class Win32Api
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Each_Report_Param
        {
            public string Prompt;
            public int Current;
            public int Total;
        }

        /// <summary>
        /// 消息排入窗体线程后立即返回
        /// </summary>
        public static void PostMessage(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            Control control = Control.FromHandle(hWnd);
            control.BeginInvoke(new Action(() => Deliver(control, msg, wParam, (IntPtr)lParam)));
        }

        /// <summary>
        /// 在窗体线程上处理完消息才返回；LParam 指向参数的副本
        /// </summary>
        public static void SendMessage(IntPtr hWnd, int msg, int wParam, ref Each_Report_Param lParam)
        {
            Control control = Control.FromHandle(hWnd);
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Each_Report_Param)));
            try
            {
                Marshal.StructureToPtr(lParam, ptr, false);
                control.Invoke(new Action(() => Deliver(control, msg, wParam, ptr)));
                Marshal.DestroyStructure(ptr, typeof(Each_Report_Param));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private static void Deliver(Control control, int msg, int wParam, IntPtr lParam)
        {
            Message m = Message.Create(control.Handle, msg, (IntPtr)wParam, lParam);
            control.WindowTarget.OnMessage(ref m);
        }
    }
}

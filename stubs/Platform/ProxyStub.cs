// Stand-in for the pendant's DRAVEVIO.Robotics.Tps.ProxyStub library, which can't be had here: a
// message channel between the Control-Unit and the container, both in one process.
using System;
using System.Collections;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.ProxyStub
{
    /// <summary>
    /// A hidden message window owned by the thread that creates the channel. PostMessage, from any
    /// thread, queues a message for the channel named by its handle, and WndProc runs it on that
    /// thread's message loop. Messages for a closed or unknown channel are dropped.
    /// </summary>
    public class ChannelWrapper
    {
        static readonly Hashtable _channels = Hashtable.Synchronized(new Hashtable());
        readonly Control _window = new Control();

        public ChannelWrapper()
        {
            Hwnd = _window.Handle;
            _channels[Hwnd] = this;
        }

        public IntPtr Hwnd { get; private set; }

        protected virtual IntPtr WndProc(int msg, IntPtr wParam, IntPtr lParam)
        {
            return IntPtr.Zero;
        }

        public static void PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            ChannelWrapper channel = (ChannelWrapper)_channels[hwnd];
            if (channel != null)
                channel._window.BeginInvoke(new MethodInvoker(delegate { channel.WndProc(msg, wParam, lParam); }));
        }

        public void Dispose()
        {
            _channels.Remove(Hwnd);
            _window.Dispose();
        }
    }
}

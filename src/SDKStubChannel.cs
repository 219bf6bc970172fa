/*
 * Bridges a message channel to the process that owns the container. WndProc dispatches incoming
 * numbered messages to SDKContainer methods and acknowledges most of them by posting 1031 with the
 * handled message number in wParam. SendMessage posts an outgoing message and pumps the message
 * loop until a matching 1031 arrives or a 4-second timer ends the wait with result -1. _ackData
 * carries the pending wait between SendMessage, WndProc and the timer handler. Close reports
 * _resultState, if it is set, before releasing the channel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.ProxyStub;

namespace DRAVEVIO.Robotics.Tps.SDK
{
    internal sealed class SDKStubChannel : ChannelWrapper
    {
        #region Helper structures

        /// <summary>
        /// Holds the state of the one outstanding SendMessage: the message number it awaits,
        /// whether the wait has ended, and the returned lParam.
        /// </summary>
        private struct AckData
        {
            public AckData(int sourceMsg)
            {
                SourceMsg = sourceMsg;
                Result = IntPtr.Zero;
                Received = false;
            }

            public bool Received;
            public IntPtr Result;
            public int SourceMsg;
        }

        #endregion

        /// <summary>
        /// Target for every outgoing post. IntPtr.Zero marks the channel as closed to Close.
        /// </summary>
        private IntPtr _proxyChannelHandle;
        internal SDKContainer _container;
        private AckData _ackData;
        /// <summary>
        /// A Windows Forms timer raises Tick from the message loop, so it fires while SendMessage
        /// pumps DoEvents.
        /// </summary>
        private Timer _ackTimeOut;
        /// <summary>
        /// Left empty unless a failure is recorded. Close reports it only when it is non-empty.
        /// </summary>
        internal string _resultState;

        [DllImport("AdaptBase.dll", CharSet = CharSet.Unicode)]
        internal static extern void AllocString(string str, ref IntPtr result);

        [DllImport("AdaptBase.dll")]
        internal static extern int FreeString(IntPtr bstr);

        public SDKStubChannel(IntPtr proxyChannelHandle)
        {
            try
            {
                _proxyChannelHandle = proxyChannelHandle;
                _resultState = String.Empty;
                _ackData = new AckData();
                // Starts with Received set to true, so no wait is pending until SendMessage
                // replaces _ackData.
                _ackData.Received = true;

                _ackTimeOut = new Timer();
                _ackTimeOut.Tick += new EventHandler(AckTimeOut);
                _ackTimeOut.Interval = 4000;
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "SDKStubChannel", ex);
            }
        }

        /// <summary>
        /// Ends a pending wait as failed. Result becomes -1 and Received becomes true, which lets
        /// SendMessage's loop exit.
        /// </summary>
        private void AckTimeOut(object sender, EventArgs e)
        {
            try
            {
                _ackTimeOut.Enabled = false;
                _ackData.Result = (IntPtr)(-1);
                _ackData.Received = true;
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "AckTimeOut", ex);
            }
        }

        protected override IntPtr WndProc(int msg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // by default we return 0 to other threads 
                // as acknowledge for the received message
                bool bAck = false;

                // Every case casts wParam or lParam to int, so only the low 32 bits of each value
                // are used.
                switch (msg)
                {
                    case 1029:
                        string path = String.Empty;
                        string className = String.Empty;
                        bool bInvisible = false;
                        // lParam points to text shaped like "View.dll#Ns.MyView#False", which
                        // yields path View.dll, class Ns.MyView and a visible item. A zero lParam
                        // leaves path and class empty.
                        if ((int)lParam != 0)
                        {
                            string s = Marshal.PtrToStringUni(lParam);
                            string[] sa = s.Split(new char[] { '#' }); // this is guaranteed not to fail

                            path = sa[0];
                            className = sa[1];
							bInvisible = Boolean.Parse(sa[2]);

                            // we got the needed info, so the memory can be freed
                            FreeString(lParam);
                        }
                        // wParam carries the view ID under which the created control is
                        // registered.
                        _container.CreateItem((int)wParam, path, className, bInvisible);
                        bAck = true;
                        break;
                    case 1027:
                        _container.RemoveItem((int)wParam);
                        bAck = true;
                        break;
                    case 1026:
                        // An lParam of 1 shows the view, and any other value hides it.
                        _container.ShowItem((int)wParam, (int)lParam == 1);
                        bAck = true;
                        break;
                    // The only dispatched message that posts no acknowledgement.
                    case 1028:
                        if (_container != null)
                        {
                            _container.Dispose();
                            _container.Close();
                            _container = null;
                        }
                        break;
                    case 1031:
                        // Accepted only when wParam matches the awaited message number, so an
                        // acknowledgement for a different message leaves the wait running.
                        if (_ackData.SourceMsg == (int)wParam)
                        {
                            _ackTimeOut.Enabled = false;
                            _ackData.Result = lParam;
                            _ackData.Received = true;
                        }
                        break;
                    case 1032:
                        _container.Location = new Point((int)wParam, (int)lParam);
                        bAck = true;
                        break;
                    case 1033:
                        _container.Size = new Size((int)wParam, (int)lParam);
                        bAck = true;
                        break;
                    case 1040:
                        // The int cast followed by the uint cast keeps the low 32 bits of the
                        // handle.
                        _container._hwndParent = (uint)((int)wParam);
                        bAck = true;
                        break;
                    case 1041:
                        _container.EnableMe((int)lParam == 1);
                        bAck = true;
                        break;
                    case 1042:
                        _container.SetTopMostWindow((int)lParam == 1);
                        bAck = true;
                        break;
                }

                if (bAck)
                {
                    // Echoes the handled message number in wParam, the same layout case 1031
                    // expects for acknowledgements of this side's own messages.
                    ChannelWrapper.PostMessage(_proxyChannelHandle, 1031, (IntPtr)msg, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "WndProc", ex);
            }
            return IntPtr.Zero;
        }

        public void Close()
        {
            try
            {
                // The handle is zeroed after reporting, so a second Close sends nothing more.
                if (_proxyChannelHandle != IntPtr.Zero)
                {
                    // notify the UNIT about the exit status
                    if (_resultState.Length != 0)
                    {
                        IntPtr pRes = new IntPtr(0);
                        // The text is copied into native memory and the pointer is passed as
                        // wParam.
                        AllocString(_resultState, ref pRes);
                        SendMessage(1028, pRes, IntPtr.Zero);
                    }
                    _proxyChannelHandle = IntPtr.Zero;
                }
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "Close", ex);
            }
        }

        public IntPtr SendMessage(int msg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // _ackData is replaced inside the lock, so a caller on another thread waits until
                // the pending wait has ended; a call reentered through DoEvents on this thread
                // still replaces it. The loop below pumps messages with DoEvents so the
                // WinForms timer and the WndProc acknowledgement can run on this same thread while
                // it waits.
                lock (this)
                {
                    _ackData = new AckData(msg);
                    this._ackTimeOut.Enabled = true;
                    ChannelWrapper.PostMessage(_proxyChannelHandle, msg, wParam, lParam);
                    // Example: with no reply, Tick fires after about 4000 ms and sets Result to
                    // -1, so the call returns -1. A matching 1031 returns its lParam instead.
                    while (!_ackData.Received)
                    {
                        System.Threading.Thread.Sleep(1);
                        System.Windows.Forms.Application.DoEvents();
                    }
                    return _ackData.Result;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "SendMessage", ex);
            }
            // Reached only when an exception was raised, in which case the caller gets zero.
            return IntPtr.Zero;
        }
    }
}

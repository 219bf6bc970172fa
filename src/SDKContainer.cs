/*
 * Hosts views loaded from plug-in assemblies inside a borderless form that another process drives
 * through a message channel. Main reads the channel handle, controller URL and client ID from its
 * arguments, creates the form and the static channel, runs the message loop and closes the channel
 * when the loop ends. Channel messages call CreateItem, ShowItem, RemoveItem, EnableMe and
 * SetTopMostWindow. These share _controls, which maps view IDs to control data, and _actControl,
 * the view most recently shown. ShowItemEx hides the active view before it shows another one.
 * Message-box show and hide events are mapped back to their view ID and reported through the
 * channel.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Drawing;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.Taf;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

namespace DRAVEVIO.Robotics.Tps.SDK
{
    internal class SDKContainer : System.Windows.Forms.Form, IPendingEventHandlerObjects
	{
        /// <summary>
        /// Set in OnLoad to the executing assembly's directory with a trailing backslash.
        /// CreateItem appends file names to it directly, so OnLoad must run before any item is
        /// created.
        /// </summary>
        string _optionsDir;

        /// <summary>
        /// Static so that Main and the form instance use the same channel. Main creates it before
        /// Application.Run, so it already exists when OnLoad sends through it.
        /// </summary>
        static private SDKStubChannel _stubChannel;
        /// <summary>
        /// Maps an int view ID to UserControlData. The Hashtable indexer returns null for an
        /// unknown ID, which RemoveItem and ShowItem treat as nothing to do. Add throws on a
        /// duplicate ID.
        /// </summary>
        Hashtable _controls;
        private class UserControlData
        {
            public Control Control;
            /// <summary>
            /// Mirrors the last value ShowItemEx assigned. ShowItem and EnableMe scan this flag,
            /// not Control.Visible, to decide whether any view is still shown.
            /// </summary>
            public bool Visible;
        }
        /// <summary>
        /// The view last shown by ShowItemEx, or null when none is active.
        /// </summary>
        UserControlData _actControl;

        // variables used by proxy-stub mechanism
        uint _hwnd;
        /// <summary>
        /// Set through channel message 1040. HideMe raises this window after moving the container
        /// off-screen.
        /// </summary>
        internal uint _hwndParent;

        /// <summary>
        /// Guards against running the teardown twice, since Dispose can be reached more than once.
        /// </summary>
        bool m_IsDisposed = false;

		/// <summary>
		/// Only initializes in-memory state. The channel handle and the options directory are set
		/// later, in Main and OnLoad.
		/// </summary>
		public SDKContainer()
		{
            try
            {
                InitializeComponent();
                _controls = new Hashtable();
                _actControl = null;
                _hwnd = 0;
                _hwndParent = 0;
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "SDKContainer", ex);
            }
		}


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!this.m_IsDisposed)
                {
                    if (disposing && (this.Controls.Count > 0))
                    {
                        // Walks backwards because disposing a child control also removes it from
                        // Controls. Counting down keeps the remaining indices valid.
                        for (int i = this.Controls.Count - 1; i >= 0; i--)
                        {
                            this.Controls[i].Dispose();
                        }
                    }
                    // Uses the same handler and category as the subscription in OnLoad, so this
                    // form stops receiving message-box events.
                    TafReflector.UnsubscribeCategory(this, new TafReflectorEventHandler(this.TafReflector_TafReflectorMessage), new string[] { "MsgBox" });
                    base.Dispose(disposing);
                    // Set only after base.Dispose returns. An exception thrown before this point
                    // leaves the flag false.
                    m_IsDisposed = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "Dispose", ex);
            }
        }

		protected override void OnLoad(EventArgs e)
		{
            try
            {
                // Keeps the form hidden until CreateItem adds the first visible view.
                Visible = false;
                base.OnLoad(e);
                // CodeBase is a URI, so the directory part keeps the "file:" scheme prefix, followed
                // by a backslash before the drive on Windows ("file:\C:\...") and by the root slash
                // under Mono ("file:/..."). The next lines strip the prefix and that backslash only.
                // Plug-in file names in CreateItem are appended straight after the trailing backslash.
                _optionsDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\";
                if (_optionsDir.StartsWith("file:"))
                    _optionsDir = _optionsDir.Remove(0, 5).TrimStart('\\');
                // Normalizes the stripped string into an absolute path that still ends in a
                // separator.
                _optionsDir = Path.GetFullPath(_optionsDir);
                // Notifies the Control-Unit
                _stubChannel.SendMessage(1030, _stubChannel.Hwnd, IntPtr.Zero);
                TafReflector.SubscribeCategory(this, new TafReflectorEventHandler(this.TafReflector_TafReflectorMessage), new string[] { "MsgBox" });
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "OnLoad", ex);
            }
		}

		/// <summary>
		/// Fixes the form at 640 by 390. SetTopMostWindow hides it by setting Left to -640, which
		/// is exactly this width.
		/// </summary>
		private void InitializeComponent()
		{
			this.FormBorderStyle = FormBorderStyle.None;
			this.Visible = false;
			this.BackColor = Color.White;
			this.Size = new System.Drawing.Size(640, 390);
			this.ControlBox = false;
			this.Location = new System.Drawing.Point(0, 40);
		}

		/// <summary>
		/// Shows or hides a single view and keeps _actControl in step. Activate and Deactivate are
		/// called only when bActivate is true, which ShowItem passes and CreateItem and RemoveItem
		/// do not.
		/// </summary>
		void ShowItemEx(UserControlData data, bool bShow, bool bActivate)
		{
            try
            {
                if (bShow && _actControl != null && !ReferenceEquals(_actControl, data))
                {
                    UserControlData actData = _actControl;
                    // Cleared before the recursive hide so the inner call does not enter this
                    // branch again. The inner call also leaves _actControl alone because it no
                    // longer matches.
                    _actControl = null;
                    ShowItemEx(actData, false, false);
                }
                if (bActivate)
                {
                    ITpsViewActivation iTpsViewActivation = data.Control as ITpsViewActivation;
                    if (iTpsViewActivation != null)
                    {
                        if (bShow)
                            iTpsViewActivation.Activate();
                        else
                            iTpsViewActivation.Deactivate();
                    }
                }
                data.Visible = bShow;
                data.Control.Visible = bShow;
                if (bShow)
                    _actControl = data;
                else if (ReferenceEquals(_actControl, data))
                    _actControl = null;
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "ShowItemEx", ex);
            }
        }

		internal void RemoveItem(int viewID)
		{
            try
            {
                // Example: an unregistered viewID returns null from the Hashtable, so nothing is
                // removed and no error is raised.
                UserControlData data = (UserControlData)_controls[viewID];
                if (data != null)
                {
                    this.Controls.Remove(data.Control);
                    // Hiding before the entry is removed also clears _actControl if this was the
                    // active view. Uninstall and Dispose then run on a view the container no
                    // longer references.
                    ShowItemEx(data, false, false);
                    _controls.Remove(viewID);
                    ITpsViewSetup iTpsViewSetup = data.Control as ITpsViewSetup;
                    if (iTpsViewSetup != null)
                        iTpsViewSetup.Uninstall();
                    data.Control.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "RemoveItem", ex);
            }
		}

		/// <summary>
		/// Loads assemblyFileName from _optionsDir, creates className by reflection and registers
		/// it under viewID. An invisible item is registered but never added to the form's Controls,
		/// so it does not count toward Controls.Count in the checks below.
		/// </summary>
		internal void CreateItem(int viewID, string assemblyFileName, string className, bool bInvisible)
		{
            try
            {
                string path = _optionsDir + assemblyFileName;
                bool bAdded = false;
                if (File.Exists(path))
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFrom(path);
                        Control control = (Control)assembly.CreateInstance(className);

                        if (!bInvisible) // show this
                        {
                            control.Location = new Point(0, 0);
                            this.Controls.Add(control);
                            // Records whether this call added the control, so the catch can tell
                            // whether the only child is the one that just failed.
                            bAdded = true;
                        }

                        UserControlData data = new UserControlData();
                        data.Control = control;
                        _controls.Add(viewID, data);

                        ITpsViewSetup iTpsViewSetup = control as ITpsViewSetup;
                        if (iTpsViewSetup != null)
                            iTpsViewSetup.Install(null, null);

                        if (!bInvisible)
                            ShowItemEx(data, true, false);
                    }
                    catch (Exception ex)
                    {
                        // close the container if the first item couldn't be created or displayed, so that the unmanaged part
                        // removes it from the TabControl
                        if (this.Controls.Count == 0 || (this.Controls.Count == 1 && bAdded))
                        {
                            // Example: the first visible view is added and then Install throws.
                            // Controls.Count is 1 and bAdded is true, so the form closes with this
                            // text. If other views already exist, the error is dropped and the
                            // method goes on.
                            _stubChannel._resultState = String.Format("CreateItem failed. Exception: {0}", ex.ToString());
                            this.Close();
                            return;
                        }
                    }

                    if (!bInvisible)
                    {
                        // Only the first visible view shows and focuses the form. The active
                        // window handle is taken right after, and SetTopMostWindow uses it on its
                        // first call.
                        if (this.Controls.Count == 1)
                        {
                            this.Show();
                            this.Focus();
                            this._hwnd = AdaptGetActiveWindow();
                        }
                        ShowMe();
                    }
                }
                else
                {
                    // close the container, because it contains no controls
                    if (this.Controls.Count == 0)
                    {
                        // A missing file closes the form only when it has no controls. With views
                        // already present the call ends without recording a result.
                        _stubChannel._resultState = String.Format("File '{0}' was not found.", path);
                        this.Close();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "CreateItem", ex);
            }
		}

		/// <summary>
		/// Shows or hides one registered view with activation, then raises or hides the whole
		/// container. Unknown IDs are ignored.
		/// </summary>
		internal void ShowItem(int viewID, bool bShow)
		{
            try
            {
                // activate this
                UserControlData data = (UserControlData)_controls[viewID];
                if (data != null)
                {
                    ShowItemEx(data, bShow, true);
                    if (bShow)
                    {
                        ShowMe();
                    }
                    else // hide this
                    {
                        // The container is hidden only when no view is still visible.
                        bool bActive = false;
                        foreach (UserControlData dataControl in _controls.Values)
                        {
                            bActive |= dataControl.Visible;
                        }
                        // Example: hiding view 2 while view 5 still has Visible set keeps the
                        // container up. Hiding the last visible view hides it.
                        if (!bActive) // hide the container
                        {
                            HideMe();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "ShowItem", ex);
            }
		}

		/// <summary>
		/// Acts only while some view is marked visible. Enabling raises the container and disabling
		/// hides it. With no visible view the call has no effect.
		/// </summary>
		internal void EnableMe(bool bEnable)
		{
            try
            {
                bool bActive = false;
                foreach (UserControlData data in _controls.Values)
                {
                    bActive |= data.Visible;
                }
                if (bActive)
                {
                    if (bEnable)
                        ShowMe();
                    else
                        HideMe();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "EnableMe", ex);
            }
		}

		/// <summary>
		/// Returns the active window handle as a 32-bit value. CreateItem stores it in _hwnd.
		/// </summary>
		[DllImport("AdaptBase.dll")]
		static extern uint AdaptGetActiveWindow();

        [DllImport("AdaptBase.dll")]
		static extern int AdaptSetWindowPos(uint hWnd, uint hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

		/// <summary>
		/// Raising is left entirely to SetTopMostWindow(true).
		/// </summary>
		private void ShowMe()
		{
            try
            {
                SetTopMostWindow(true);
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "ShowMe", ex);
            }
		}

		private void HideMe()
		{
            try
            {
                SetTopMostWindow(false);
                // After the container is moved off-screen, the parent window is repositioned with
                // the HWND_TOP value as the insert-after argument.
                AdaptSetWindowPos(this._hwndParent, (uint)this.HWND_TOP, 0, 0, 0, 0, 3);
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "HideMe", ex);
            }
		}

        /// <summary>
        /// Passed as insert-after arguments cast to uint. HWND_TOPMOST's -1 becomes 0xFFFFFFFF
        /// after the cast.
        /// </summary>
        int HWND_TOP = 0;
		int HWND_TOPMOST = -1;
		
        /// <summary>
        /// True until the first enable, which is the only call that places the window through the
        /// native helper.
        /// </summary>
        bool _bFirstTime = true;
        /// <summary>
        /// Shows and hides by horizontal position, not through Visible. Example: enable with
        /// _bFirstTime true positions _hwnd with HWND_TOPMOST. Later enables set Left to 0, and a
        /// disable sets Left to -640, which moves the 640-wide form fully off-screen.
        /// </summary>
        internal void SetTopMostWindow(bool enable)
		{
            try
            {
                if (enable)
                {
                    if (_bFirstTime)
                    {
                        AdaptSetWindowPos(this._hwnd, (uint)this.HWND_TOPMOST,
                            0, 0, 0, 0, 3);
                        _bFirstTime = false;
                    }
                    else
                        this.Left = 0;
                }
                else
                    this.Left = -640;
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "SetTopMostWindow", ex);
            }
		}

		[DllImport("AdaptBase.dll")]
		static extern int AdaptGetLastError();

		/// <summary>
		/// A fixed three-argument entry that forwards to Main. The class name is passed as a string
		/// because no instance exists in this static method.
		/// </summary>
		public static void MainEx(string s1, string s2, string s3)
		{
            try
            {
                SDKContainer.Main(s1, s2, s3);
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException("DRAVEVIO.Robotics.Tps.SDK.SDKContainer", "MainEx", ex);
            }
		}

        /// <summary>
		/// The main entry point for the application.
		/// </summary>
        public static void Main(params string[] args)
        {
            // Expects args[0] to be the channel handle as a decimal integer, args[1] the
            // controller URL and args[2] the client ID. Too few arguments or a non-numeric value
            // throws before the loop starts, and the error is only logged.
            try
            {
                SDKContainer frmSDKContainer = new SDKContainer();
                // keep the main form out of the taskbar
                if ((System.Environment.OSVersion.Platform != PlatformID.WinCE) &&
                    (DclBase.ControllerType != ControllerType.Windows_RobotStudio))
                {
                    // Set through reflection: if the property lookup returns null, the setting is
                    // skipped and startup goes on.
                    PropertyInfo info = frmSDKContainer.GetType().GetProperty("ShowInTaskbar");
                    if (info != null)
                    {
                        info.SetValue(frmSDKContainer, false, null);
                    }
                }

                // Created after the form but before Application.Run, because OnLoad sends through
                // the channel and channel messages call the form.
                _stubChannel = new SDKStubChannel(new IntPtr(long.Parse(args[0])));
                _stubChannel._container = frmSDKContainer;

                DclBase.ControllerUrl = args[1];
                DclBase.ClientID = Convert.ToUInt32(args[2]);
                DclBase.AutoLogin = false;
                try
                {
                    Application.Run(frmSDKContainer);
                }
                catch (Exception ex)
                {
                    // This text is reported to the other side by _stubChannel.Close below.
                    _stubChannel._resultState = String.Format("Exception : {0}", ex.ToString());
                    ExceptionHelp.HandleException(@"DRAVEVIO.Robotics.Tps.SDK/SDKContainer.cs", "Main", ex);
                    frmSDKContainer.HideMe();
                    frmSDKContainer.Dispose();
                }
                Thread.Sleep(100);
                // Close sends _resultState, if one was set, and then disposes the channel.
                _stubChannel.Close();
            }
            catch (Exception ex)
            {
                ExceptionHelp.HandleException(@"DRAVEVIO.Robotics.Tps.SDK/SDKContainer.cs", "Main", ex);
            }
        }

        #region TafReflector TafReflectorMessage event receiver

        /// <summary>
        /// Finds the view whose control equals message.Data. If no control matches, view stays -1
        /// and is still sent in the notification.
        /// </summary>
        private void TafReflector_TafReflectorMessage(object sender, TafReflectionMessage message)
        {
            try
            {
                if (message.Category == "MsgBox")
                {
                    int view = -1;
                    foreach (int key in _controls.Keys)
                    {
                        if (((UserControlData)_controls[key]).Control.Equals(message.Data))
                        {
                            view = key;
                            break;
                        }
                    }
                    if (message.Message == "Show")
                    {
                        // Message 1043 reports a message-box change: wParam carries the view ID,
                        // and lParam 1 means shown and 0 means hidden.
                        _stubChannel.SendMessage(1043, (IntPtr)view, (IntPtr)1);

                    }
                    else if (message.Message == "Hide")
                    {
                        _stubChannel.SendMessage(1043, (IntPtr)view, IntPtr.Zero);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelp.GenerateException(this, "TafReflector_TafReflectorMessage", ex);
            }
        }

        #endregion

        #region IPendingEventHandlerObjects Members

        private object _lockPendingObjects = new Object(); // lock object for _pendingObjects

        void IPendingEventHandlerObjects.AddPendingObject(object obj)
        {
            lock (_lockPendingObjects)
            {
                // The list is created lazily under the lock, so the first AddPendingObject call
                // allocates it.
                if (_pendingObjects == null)
                {
                    _pendingObjects = new ArrayList();
                }
                _pendingObjects.Add(obj);
            }
        }

        void IPendingEventHandlerObjects.RemovePendingObject(object obj)
        {
            lock (_lockPendingObjects)
            {
                // Removing before any add finds a null list and does nothing.
                if (_pendingObjects != null)
                {
                    _pendingObjects.Remove(obj);
                }
            }
        }
        private ArrayList _pendingObjects = null;

        #endregion

    }
}

/*
 * Runs the container in this process through MainEx, drives it with the Control-Unit's typed
 * commands, and checks its replies, the calls it makes on hosted views and the window calls it
 * writes to standard error. Each test calls Start, which runs the container on a background thread
 * and waits for its 1030 report; Send then posts one command and expects exactly the next queued
 * reply. RecordingView.Last and the first open form tie what the container creates back to the
 * test, and Dispose closes a container still running so the next test gets a fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Tps.ProxyStub;
using DRAVEVIO.Robotics.Tps.SDK;
using DRAVEVIO.Robotics.Tps.Taf;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A view that records the container's calls.
    /// </summary>
    public class RecordingView : UserControl, ITpsViewSetup, ITpsViewActivation
    {
        /// <summary>
        /// Each constructor overwrites this, so after a create it names the view the container just
        /// built; Start clears it so a previous test's view never shows through.
        /// </summary>
        public static RecordingView Last;
        /// <summary>
        /// Holds the calls in the order the container made them, e.g. Install, Activate, Deactivate
        /// after a create, a show and a hide.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public RecordingView()
        {
            Last = this;
        }

        public void Install(object sender, object data) { Calls.Add("Install"); }
        public void Uninstall() { Calls.Add("Uninstall"); }
        public void Activate() { Calls.Add("Activate"); }
        public void Deactivate() { Calls.Add("Deactivate"); }
    }

    /// <summary>
    /// Drives the container as the Control-Unit does: each test starts it through MainEx on a thread
    /// of its own, from a Control-Unit channel, and reads the replies, the views' calls and the window
    /// calls. Every wait is bounded.
    /// </summary>
    public class ContainerTests : IDisposable
    {
        /// <summary>
        /// Milliseconds allowed for every wait and join, well above the roughly four seconds the
        /// SendMessage test expects a lone wait to take.
        /// </summary>
        const int Bound = 10000;

        /// <summary>
        /// The Control-Unit's channel, queuing each reply as "MSG WPARAM LPARAM", or "1028 TEXT".
        /// </summary>
        class TestChannel : UnitChannel
        {
            public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

            protected override IntPtr WndProc(int msg, IntPtr wParam, IntPtr lParam)
            {
                // The text is built before base.WndProc because the base frees a 1028 string, and
                // it is queued only afterwards so that for 1030 Container is already set when
                // Start compares against it.
                string reply = msg == 1028 && wParam != IntPtr.Zero
                    ? "1028 " + Marshal.PtrToStringUni(wParam) : msg + " " + wParam + " " + lParam;
                base.WndProc(msg, wParam, lParam);
                Replies.Add(reply);
                return IntPtr.Zero;
            }
        }

        [DllImport("libc")]
        static extern int dup2(int oldfd, int newfd);

        // The window manager stand-in writes its calls to standard error, which goes to this file.
        static readonly string WindowCalls = Path.GetTempFileName();

        static ContainerTests()
        {
            // dup2 makes descriptor 2 a copy of the log file's descriptor, so writes to standard
            // error land in the file, and the copy keeps it open after the FileStream is closed.
            using (FileStream log = new FileStream(WindowCalls, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                dup2((int)log.SafeFileHandle.DangerousGetHandle(), 2);
        }

        TestChannel _unit;
        Thread _thread;

        void Start()
        {
            RecordingView.Last = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            _thread = new Thread(delegate ()
            {
                _unit = new TestChannel();
                // ready runs from Run's idle handler only once the container has reported its
                // channel with 1030.
                _unit.Run("localhost", "7", delegate { ready.Set(); });
            });
            _thread.IsBackground = true;
            _thread.Start();
            Assert.True(ready.WaitOne(Bound), "the container's message loop did not start");
            // The first reply is that 1030 report, with the container's channel as wParam and zero
            // as lParam.
            Assert.Equal("1030 " + _unit.Container + " 0", Next());
        }

        string Next()
        {
            string reply;
            Assert.True(_unit.Replies.TryTake(out reply, Bound), "no reply");
            return reply;
        }

        void Send(string command, string reply)
        {
            // Command posts and returns at once; the next reply is taken as this command's, so
            // each step reads it before sending another.
            Assert.True(_unit.Command(command));
            Assert.Equal(reply, Next());
        }

        static Form Container
        {
            // The container's window is taken to be the process's first open form.
            get { return Application.OpenForms[0]; }
        }

        public void Dispose()
        {
            if (_thread != null && _thread.IsAlive)
            {
                // Posts 1028 with a zero wParam, as the close command does, and waits at most
                // Bound for the container thread.
                _unit.Command("close");
                _thread.Join(Bound);
            }
        }

        [Fact]
        public void StartReportsTheChannelAndSetsTheController()
        {
            // Set to true first so the later false shows the container cleared it; the "7" passed
            // by Start is expected back as the number 7.
            DclBase.AutoLogin = true;
            Start();
            Assert.NotEqual(IntPtr.Zero, _unit.Container);
            Assert.Equal("localhost", DclBase.ControllerUrl);
            Assert.Equal(7u, DclBase.ClientID);
            Assert.False(DclBase.AutoLogin);
            Assert.False(Container.ShowInTaskbar);
        }

        [Fact]
        public void CreateInstallsAndShowsTheView()
        {
            Start();
            // create posts 1029 with wParam 1 and the lParam string
            // "Tests.dll#Tests.RecordingView#False"; "1031 1029 0" is the container's
            // acknowledgement of 1029.
            Send("create 1 Tests.dll Tests.RecordingView", "1031 1029 0");
            Assert.Equal(new[] { "Install" }, RecordingView.Last.Calls);
            Assert.Same(Container, RecordingView.Last.Parent);
            Assert.True(RecordingView.Last.Visible);
        }

        [Fact]
        public void ShowKeepsOneViewVisibleAndHideSlidesTheEmptyContainerAway()
        {
            Start();
            Send("create 1 Tests.dll Tests.RecordingView", "1031 1029 0");
            RecordingView first = RecordingView.Last;
            Send("create 2 Tests.dll Tests.RecordingView", "1031 1029 0");
            RecordingView second = RecordingView.Last;
            // The second create leaves only the new view visible.
            Assert.False(first.Visible);
            Send("show 1", "1031 1026 0");
            Assert.True(first.Visible);
            Assert.False(second.Visible);
            Assert.Equal(0, Container.Left);
            Send("hide 1", "1031 1026 0");
            Assert.Equal(new[] { "Install", "Activate", "Deactivate" }, first.Calls);
            // The test expects Left to be -640 while no view is shown and 0 while one is.
            Assert.Equal(-640, Container.Left);
            // Hiding a view that is not the active one keeps the active one.
            Send("show 1", "1031 1026 0");
            Send("hide 2", "1031 1026 0");
            Send("show 2", "1031 1026 0");
            Assert.False(first.Visible);
        }

        [Fact]
        public void RemoveUninstallsAndDisposesTheView()
        {
            Start();
            Send("create 1 Tests.dll Tests.RecordingView", "1031 1029 0");
            Form container = Container;
            Send("remove 1", "1031 1027 0");
            Assert.Equal(new[] { "Install", "Uninstall" }, RecordingView.Last.Calls);
            Assert.True(RecordingView.Last.IsDisposed);
            Assert.Empty(container.Controls);
        }

        [Fact]
        public void MoveAndSizePlaceTheContainer()
        {
            Start();
            Send("move 10 20", "1031 1032 0");
            Send("size 300 200", "1031 1033 0");
            Assert.Equal(new System.Drawing.Rectangle(10, 20, 300, 200), Container.Bounds);
        }

        [Fact]
        public void DisableRestacksTheParentAndEnableOrTopmostBringsTheContainerBack()
        {
            Start();
            // 77 goes to the container as the parent window's handle; disable is then expected to
            // log AdaptSetWindowPos with it to the captured standard error.
            Send("parent 77", "1031 1040 0");
            Send("create 1 Tests.dll Tests.RecordingView", "1031 1029 0");
            Send("disable", "1031 1041 0");
            Assert.Equal(-640, Container.Left);
            Assert.Contains("AdaptSetWindowPos(77, 0, 0, 0, 0, 0, 3)", File.ReadAllText(WindowCalls));
            Send("enable", "1031 1041 0");
            Assert.Equal(0, Container.Left);
            Send("disable", "1031 1041 0");
            // topmost moves its number to lParam, posting 1042 with wParam 0 and lParam 1.
            Send("topmost 1", "1031 1042 0");
            Assert.Equal(0, Container.Left);
        }

        [Fact]
        public void CloseEndsTheContainerWithoutAnExitText()
        {
            Start();
            Assert.True(_unit.Command("close"));
            Assert.True(_thread.Join(Bound));
            // close is 1028 with a zero wParam, so the container is expected to end without any
            // reply, not even a 1028 text.
            Assert.Empty(_unit.Replies);
        }

        [Fact]
        public void SendMessageWaitsForItsOwnAcknowledgementOrTimesOut()
        {
            long[] results = new long[3];
            Thread thread = new Thread(delegate ()
            {
                // The stub channel targets a fresh UnitChannel on this thread; results go into an
                // array because the test thread reads them after Join.
                SDKStubChannel stub = new SDKStubChannel(new UnitChannel().Hwnd);
                // An acknowledgement for another message leaves the wait to its time-out.
                ChannelWrapper.PostMessage(stub.Hwnd, 1031, (IntPtr)1049, (IntPtr)5);
                Stopwatch watch = Stopwatch.StartNew();
                results[0] = (long)stub.SendMessage(1050, IntPtr.Zero, IntPtr.Zero);
                results[1] = watch.ElapsedMilliseconds;
                // The matching acknowledgement is queued before SendMessage, and its lParam 7 is
                // expected back as the result.
                ChannelWrapper.PostMessage(stub.Hwnd, 1031, (IntPtr)1051, (IntPtr)7);
                results[2] = (long)stub.SendMessage(1051, IntPtr.Zero, IntPtr.Zero);
                stub.Close();
            });
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(Bound));
            Assert.Equal(-1, results[0]);
            Assert.InRange(results[1], 3900, 6000);
            Assert.Equal(7, results[2]);
        }

        [Fact]
        public void MessageBoxOfAHostedViewReportsItsID()
        {
            Start();
            Send("create 1 PluginView.dll Stubs.PluginView", "1031 1029 0");
            // Activating the PluginView reflects a MsgBox Show, which the container is expected to
            // report as 1043 with the view's ID 1 and lParam 1 ahead of the show's own
            // acknowledgement; hide reports lParam 0.
            Send("show 1", "1043 1 1");
            Assert.Equal("1031 1026 0", Next());
            Send("hide 1", "1043 1 0");
            Assert.Equal("1031 1026 0", Next());
            // Reflect runs handlers on the caller's thread, so it is invoked on the container's
            // form thread; data that is no hosted view is expected to be reported with ID -1.
            Container.Invoke(new MethodInvoker(delegate
            {
                TafReflector.Reflect(this, new TafReflectionMessage("MsgBox", "Show", "no view"));
            }));
            Assert.Equal("1043 -1 1", Next());
        }

        [Fact]
        public void CreateFailureOfTheFirstViewEndsTheContainerWithItsReason()
        {
            Start();
            Send("create 9 missing.dll X", "1031 1029 0");
            string folder = Path.GetDirectoryName(typeof(SDKContainer).Assembly.Location);
            // The expected reason names the file in the container assembly's folder, and the
            // container thread then ends.
            Assert.Equal("1028 File '" + Path.Combine(folder, "missing.dll") + "' was not found.", Next());
            Assert.True(_thread.Join(Bound));
            // A second container is started within the same test after the first one ended.
            Start();
            Send("create 9 PluginView.dll Stubs.Unknown", "1031 1029 0");
            Assert.StartsWith("1028 CreateItem failed", Next());
            Assert.True(_thread.Join(Bound));
        }

        [Fact]
        public void LaterFailedOrUnmatchedCommandsLeaveTheShownView()
        {
            Start();
            Send("create 1 Tests.dll Tests.RecordingView", "1031 1029 0");
            RecordingView shown = RecordingView.Last;
            Send("create 2 Tests.dll Tests.Unknown", "1031 1029 0");
            // invisible makes the third field True; that view is installed but not parented, so it
            // stays out of Controls.
            Send("create 3 Tests.dll Tests.RecordingView invisible", "1031 1029 0");
            Assert.Equal(new[] { "Install" }, RecordingView.Last.Calls);
            Assert.Null(RecordingView.Last.Parent);
            Send("show 5", "1031 1026 0");
            Send("remove 5", "1031 1027 0");
            IntPtr payload = IntPtr.Zero;
            UnitChannel.AllocString("x#y", ref payload);
            // A hand-posted 1029 whose string has only two fields; because the next Send expects
            // the move's acknowledgement straight away, the test expects this message to produce
            // no reply.
            ChannelWrapper.PostMessage(_unit.Container, 1029, (IntPtr)4, payload);
            Send("move 0 40", "1031 1032 0");
            // The shown view survives the failed create, the invisible create, the unknown ID 5
            // and the malformed message.
            Assert.True(shown.Visible);
            Assert.Single(Container.Controls);
            Assert.Equal(0, Container.Left);
        }
    }
}

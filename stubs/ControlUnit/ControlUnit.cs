// Stand-in for the pendant's native Control-Unit, a device program that can't be had here: it starts
// the container from its own folder, posts the commands typed on standard input to it, prints every
// message the container sends and acknowledges 1030, 1043 and 1028.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Tps.ProxyStub;

namespace Stubs
{
    /// <summary>
    /// The Control-Unit's end of the channel.
    /// </summary>
    public class UnitChannel : ChannelWrapper
    {
        [DllImport("AdaptBase.dll", CharSet = CharSet.Unicode)]
        public static extern void AllocString(string str, ref IntPtr result);

        [DllImport("AdaptBase.dll")]
        static extern int FreeString(IntPtr bstr);

        /// <summary>
        /// The container's channel, reported by message 1030.
        /// </summary>
        public IntPtr Container;

        /// <summary>
        /// Set by each acknowledgement, message 1031.
        /// </summary>
        public readonly AutoResetEvent Acknowledged = new AutoResetEvent(false);

        protected override IntPtr WndProc(int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == 1030)
                Container = wParam;
            if (msg == 1028 && wParam != IntPtr.Zero)
            {
                Console.WriteLine("<- 1028 {0}", Marshal.PtrToStringUni(wParam));
                FreeString(wParam);
            }
            else
                Console.WriteLine("<- {0} {1} {2}", msg, wParam, lParam);
            if (msg == 1031)
                Acknowledged.Set();
            if (msg == 1030 || msg == 1043 || msg == 1028)
                PostMessage(Container, 1031, (IntPtr)msg, IntPtr.Zero);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs the container on this thread until it closes; ready runs once its message loop runs.
        /// </summary>
        public void Run(string controllerUrl, string clientID, ThreadStart ready)
        {
            EventHandler idle = null;
            idle = delegate
            {
                if (Container == IntPtr.Zero)
                    return;
                Application.Idle -= idle;
                ready();
            };
            Application.Idle += idle;
            string path = Path.Combine(Path.GetDirectoryName(typeof(UnitChannel).Assembly.Location), "SDKContainer.exe");
            Assembly.LoadFrom(path).GetType("DRAVEVIO.Robotics.Tps.SDK.SDKContainer").GetMethod("MainEx")
                .Invoke(null, new object[] { Hwnd.ToString(), controllerUrl, clientID });
            Application.Idle -= idle;
        }

        static readonly string[] Commands = { "create", "show", "hide", "remove", "move", "size", "parent", "enable", "disable", "topmost", "close" };
        static readonly int[] Messages = { 1029, 1026, 1026, 1027, 1032, 1033, 1040, 1041, 1041, 1042, 1028 };
        // how many numbers follow each command
        static readonly int[] Numbers = { 1, 1, 1, 1, 2, 2, 1, 0, 0, 1, 0 };

        /// <summary>
        /// Posts one typed command to the container; false for an unknown or short one.
        /// </summary>
        public bool Command(string line)
        {
            string[] w = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int c = w.Length == 0 ? -1 : Array.IndexOf(Commands, w[0]);
            if (c < 0 || w.Length <= Numbers[c] + (c == 0 ? 2 : 0))
                return false;
            int[] n = new int[2];
            for (int i = 0; i < Numbers[c]; i++)
                if (!int.TryParse(w[i + 1], out n[i]))
                    return false;
            IntPtr lParam = (IntPtr)n[1];
            switch (w[0])
            {
                case "create":
                    AllocString(w[2] + "#" + w[3] + "#" + (w.Length > 4 && w[4] == "invisible"), ref lParam);
                    break;
                case "show":
                case "enable":
                    lParam = (IntPtr)1;
                    break;
                case "topmost":
                    lParam = (IntPtr)n[0];
                    n[0] = 0;
                    break;
            }
            PostMessage(Container, Messages[c], (IntPtr)n[0], lParam);
            return true;
        }
    }

    static class Program
    {
        const string Usage = "usage: create ID FILE CLASS [invisible] | show ID | hide ID | remove ID | move X Y"
            + " | size W H | parent HWND | enable | disable | topmost 1|0 | close";

        /// <summary>
        /// Arguments: controller URL, client ID.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ControlUnit.exe CONTROLLER_URL CLIENT_ID");
                return;
            }
            UnitChannel unit = new UnitChannel();
            unit.Run(args[0], args[1], delegate
            {
                Thread reader = new Thread(delegate ()
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        // The next command waits for this one's acknowledgement, at most as long as
                        // the container waits for one, so no command lands inside another's wait.
                        if (unit.Command(line))
                            unit.Acknowledged.WaitOne(4000);
                        else
                            Console.WriteLine(Usage);
                    }
                    unit.Command("close");
                });
                reader.IsBackground = true;
                reader.Start();
            });
        }
    }
}

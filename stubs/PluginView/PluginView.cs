// Stand-in for a plug-in view of the pendant (the real views are other programs' code): writes each
// call from the container to standard output, and reflects its message box as shown while it is active.
using System;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Taf;

namespace Stubs
{
    public class PluginView : UserControl, ITpsViewSetup, ITpsViewActivation
    {
        public void Install(object sender, object data)
        {
            Console.WriteLine("PluginView Install");
        }

        public void Uninstall()
        {
            Console.WriteLine("PluginView Uninstall");
        }

        public void Activate()
        {
            Console.WriteLine("PluginView Activate");
            TafReflector.Reflect(this, new TafReflectionMessage("MsgBox", "Show", this));
        }

        public void Deactivate()
        {
            Console.WriteLine("PluginView Deactivate");
            TafReflector.Reflect(this, new TafReflectionMessage("MsgBox", "Hide", this));
        }
    }
}

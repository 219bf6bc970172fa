// Stand-in for the pendant's DRAVEVIO.Robotics.Tps.Taf library (the view interfaces and the message
// reflector), which can't be had here: only the members the container and its views call.
using System.Collections;

namespace DRAVEVIO.Robotics.Tps.Taf
{
    public interface ITpsViewSetup
    {
        void Install(object sender, object data);
        void Uninstall();
    }

    public interface ITpsViewActivation
    {
        void Activate();
        void Deactivate();
    }

    public class TafReflectionMessage
    {
        public TafReflectionMessage(string category, string message, object data)
        {
            Category = category;
            Message = message;
            Data = data;
        }

        public string Category { get; private set; }
        public string Message { get; private set; }
        public object Data { get; private set; }
    }

    public delegate void TafReflectorEventHandler(object sender, TafReflectionMessage message);

    /// <summary>
    /// Hands each reflected message to the handlers subscribed to its category, on the caller's thread.
    /// </summary>
    public static class TafReflector
    {
        static readonly Hashtable _handlers = new Hashtable();

        public static void SubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories)
        {
            lock (_handlers)
                foreach (string category in categories)
                    _handlers[category] = (TafReflectorEventHandler)_handlers[category] + handler;
        }

        public static void UnsubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories)
        {
            lock (_handlers)
                foreach (string category in categories)
                    _handlers[category] = (TafReflectorEventHandler)_handlers[category] - handler;
        }

        public static void Reflect(object sender, TafReflectionMessage message)
        {
            TafReflectorEventHandler handlers;
            lock (_handlers)
                handlers = (TafReflectorEventHandler)_handlers[message.Category];
            if (handlers != null)
                handlers(sender, message);
        }
    }
}

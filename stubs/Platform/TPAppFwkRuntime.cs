// Stand-in for the pendant's DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime library, which can't be had
// here: the one interface the container implements for the framework.
namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime
{
    public interface IPendingEventHandlerObjects
    {
        void AddPendingObject(object obj);
        void RemovePendingObject(object obj);
    }
}

// Stand-in for the pendant's DRAVEVIO.Robotics.Dcl library (controller connection settings and error
// reporting), which can't be had here: only the members the container calls.
using System;

namespace DRAVEVIO.Robotics.Dcl
{
    public enum ControllerType
    {
        Controller,
        Windows_RobotStudio
    }

    public static class DclBase
    {
        public static ControllerType ControllerType { get; set; }
        public static string ControllerUrl { get; set; }
        public static uint ClientID { get; set; }
        public static bool AutoLogin { get; set; }
    }

    /// <summary>
    /// Writes where a failure happened and the exception to standard error; the caller carries on.
    /// </summary>
    public static class ExceptionHelp
    {
        public static void GenerateException(object sender, string method, Exception ex)
        {
            Console.Error.WriteLine("{0}.{1}: {2}", sender is string ? sender : sender.GetType().FullName, method, ex);
        }

        public static void HandleException(string source, string method, Exception ex)
        {
            GenerateException(source, method, ex);
        }
    }
}

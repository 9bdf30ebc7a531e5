// Stand-in for the Unity engine's UnityEngine.Debug, so the library builds and runs outside Unity.
// Only the members the library calls; in a Unity project the engine's own assembly takes its place.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }
}

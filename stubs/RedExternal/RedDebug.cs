// Replacement for the outside logger RedExternal.RedDebug, which can't be had here.
// Only the member the library calls; in a Unity project the real assembly takes its place.
using System;

namespace RedExternal
{
    public static class RedDebug
    {
        public static void Log(string category, string message)
        {
            Console.WriteLine($"[{category}] {message}");
        }
    }
}

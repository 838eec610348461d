// Stand-in for the host program's plug-in SDK (CommPlugin), which can't be had here:
// the version and folder of the assembly that calls it.
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CommPlugin
{
    public static class AssemblyUtil
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentVersion()
        {
            return Assembly.GetCallingAssembly().GetName().Version.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetAssemblyOrignalPath()
        {
            return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
        }
    }
}

// Stand-in for the host program's plug-in SDK (BRIVONOR.Toolchain.Data), which can't be had here:
// what the host hands a component and what a component registers itself with.
using CommPlugin;

namespace BRIVONOR.Toolchain.Data
{
    public interface IAppContext
    {
    }

    public interface IComponentConfig
    {
        string ComponentName { get; }
        string ComponentVersion { get; }
        void ComponentRegister(IAppContext context, out Service component);
    }
}

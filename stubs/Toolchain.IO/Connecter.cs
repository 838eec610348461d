// Stand-in for the toolchain's serial library (BRIVONOR.Toolchain.IO), which can't be had here:
// a link to a device that is opened by name, sends bytes and raises an event for the bytes it reads.
using BRIVONOR.Toolchain.IO.Models;

namespace BRIVONOR.Toolchain.IO
{
    public abstract class Connecter
    {
        public delegate void DataReceived(object sender, byte[] data);
        public delegate void CloseConnectEvent(string closeParam);

        public abstract event DataReceived ReceivedEvent;
        public abstract event CloseConnectEvent CloseEvent;

        /// <summary>Returns 0 when the link is open.</summary>
        public abstract int Open(string param, ConnectType type);
        public abstract void Close();
        public abstract string GetOpenParam();
        public abstract bool DeviceConnect();
        public abstract void SendData(byte[] data, int length);
    }
}

namespace BRIVONOR.Toolchain.IO.Models
{
    public enum ConnectType
    {
        TYPE_SERIALPORT
    }
}

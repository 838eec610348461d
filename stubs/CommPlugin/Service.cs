// Stand-in for the host program's plug-in SDK (CommPlugin), which can't be had here:
// the base class of a service that the host loads and hands UI requests to.
using CommPlugin.Data;

namespace CommPlugin
{
    public abstract class Service
    {
        public delegate void DataBack(object sender, UIResponse response);

        public int ServiceId { get; set; }

        /// <summary>Set by the host; the service calls it to hand a response back.</summary>
        public DataBack DataBackEvent;

        public abstract void Request(object msg);
    }
}

// Stand-in for the toolchain's serial library (BRIVONOR.Toolchain.IO.SerialPort), which can't be had here:
// a serial port link at 115200 8N1, handing on to System.IO.Ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIVONOR.Toolchain.IO.Models;

namespace BRIVONOR.Toolchain.IO.SerialPort
{
    public class ComConnect : Connecter
    {
        private System.IO.Ports.SerialPort _port;
        private string _openParam;

        public override event DataReceived ReceivedEvent;
        public override event CloseConnectEvent CloseEvent;

        public override int Open(string param, ConnectType type)
        {
            Close();
            try
            {
                var port = new System.IO.Ports.SerialPort(param, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                port.DataReceived += (sender, e) =>
                {
                    try
                    {
                        byte[] data = new byte[port.BytesToRead];
                        int count = port.Read(data, 0, data.Length);
                        if (count > 0)
                            ReceivedEvent?.Invoke(this, data.Take(count).ToArray());
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Read from " + param + " failed: " + ex.Message);
                    }
                };
                port.Open();
                _port = port;
                _openParam = param;
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Open " + param + " failed: " + ex.Message);
                return -1;
            }
        }

        public override void Close()
        {
            if (_port == null)
                return;
            try
            {
                _port.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Close " + _openParam + " failed: " + ex.Message);
            }
            _port = null;
            CloseEvent?.Invoke(_openParam);
        }

        public override string GetOpenParam()
        {
            return _openParam;
        }

        public override bool DeviceConnect()
        {
            return _port != null && _port.IsOpen;
        }

        public override void SendData(byte[] data, int length)
        {
            try
            {
                if (!DeviceConnect())
                    throw new IOException("port not open");
                _port.Write(data, 0, length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Send " + length + " bytes failed: " + ex.Message);
            }
        }
    }

    public static class SerialPortUtil
    {
        public static List<string> GetPortNames()
        {
            List<string> names = System.IO.Ports.SerialPort.GetPortNames().ToList();
            if (Directory.Exists("/dev"))
                names.AddRange(Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*")));
            return names.Distinct().ToList();
        }
    }
}

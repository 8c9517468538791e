/*
 * Exposes the SerialPort members the program uses, plus a byte-array write and a read with a
 * timeout, so callers can work with a port through an interface.
 */
using System.IO.Ports;

namespace Common
{
    public interface ISerialPort
    {
        event SerialDataReceivedEventHandler DataReceived;
        bool IsOpen { get; }
        int ReceivedBytesThreshold { get; set; }
        int BaudRate { get; set; }
        string PortName { get; set; }

        void Close();

        void Open();

        string ReadExisting();

        void Write(string text);

        void WriteBytes(byte[] fullCmd);

        byte[] ReadBytes(int timeout);
    }
}

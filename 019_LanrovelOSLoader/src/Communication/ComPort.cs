using System;

namespace Lanrovel.OSLoader.Communication
{
    /// <summary>The serial port a GlobalDrive firmware is loaded through.</summary>
    public class ComPort
    {
        public bool Open(string portName, int baudRate) => throw new NotImplementedException();

        public bool Close() => throw new NotImplementedException();

        public bool OpenNewPort(int baudRate) => throw new NotImplementedException();

        public bool ClearReceiveQueue() => throw new NotImplementedException();

        public bool SendByte(byte value) => throw new NotImplementedException();

        public int SendData(byte[] buffer, uint offset, uint count) => throw new NotImplementedException();

        public IComPortResultHandler ReadByte(int timeout) => throw new NotImplementedException();

        public bool ReadWord(byte[] word, int timeout) => throw new NotImplementedException();

        public bool ToggleDtrSignal(int lowTime, int highTime) => throw new NotImplementedException();
    }
}

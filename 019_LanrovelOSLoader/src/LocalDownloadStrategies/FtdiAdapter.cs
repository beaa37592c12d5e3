using System;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>The boot-loader link through the FTDI USB serial diagnosis adapter.</summary>
    internal class FtdiAdapter : IBootProtocolCommunicationAdapter
    {
        public int Open(string serialNo) => throw new NotImplementedException();

        public int Close() => throw new NotImplementedException();

        public IFtdiAdapterResultHandler Read(uint bytesToRead) => throw new NotImplementedException();

        public IFtdiAdapterResultHandler Write(byte[] buffer, int bytesToWrite) => throw new NotImplementedException();

        public bool SetReadWriteTimeouts(uint readTimeout, uint writeTimeout) => throw new NotImplementedException();

        public bool SetFlowCtrl(uint baudRate) => throw new NotImplementedException();

        public bool ClearRxBuffer() => throw new NotImplementedException();
    }
}

// Stand-in for FTDI's managed driver wrapper FTD2XX_NET.dll, which needs FTDI's native driver and
// the USB dongle. Only the members that Protocol.cs calls are here. In place of USB it reaches the
// device side over TCP: OpenByDescription connects to the "host:port" named by the environment
// variable FTD2XX_DEVICE (for example 127.0.0.1:5000). With no variable, or nothing listening there,
// nothing opens, as when no dongle is plugged in. Reference FTDI's own FTD2XX_NET.dll in place of
// this project to talk to a real dongle.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_OPENED,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_OTHER_ERROR
        }

        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x01;
        }

        private const string DeviceVariable = "FTD2XX_DEVICE";

        private TcpClient _client;

        private NetworkStream _stream;

        /// <summary>
        /// Bytes that came from the device side and wait to be read; also the lock for the fields
        /// below.
        /// </summary>
        private readonly Queue<byte> _received = new Queue<byte>();

        private EventWaitHandle _rxEvent;

        private uint _readTimeout;

        public bool IsOpen
        {
            get { return _client != null; }
        }

        public FT_STATUS OpenByDescription(string description)
        {
            string device = Environment.GetEnvironmentVariable(DeviceVariable);
            int separator = string.IsNullOrEmpty(device) ? -1 : device.LastIndexOf(':');
            int port;

            if (separator < 0 || !int.TryParse(device.Substring(separator + 1), out port))
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            TcpClient client = new TcpClient();
            try
            {
                client.Connect(device.Substring(0, separator), port);
            }
            catch (SocketException)
            {
                client.Close();
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }

            lock (_received)
            {
                _received.Clear();
                _client = client;
                _stream = client.GetStream();
            }

            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start(_stream);

            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            lock (_received)
            {
                if (_client == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;

                _client.Close();
                _client = null;
                _stream = null;
                Monitor.PulseAll(_received);
            }

            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return Status();
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            _readTimeout = readTimeout;
            return Status();
        }

        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff)
        {
            return Status();
        }

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return Status();
        }

        public FT_STATUS SetRTS(bool enable)
        {
            return Status();
        }

        /// <summary>
        /// The handle is set whenever received bytes wait to be read.
        /// </summary>
        public FT_STATUS SetEventNotification(uint eventMask, EventWaitHandle eventHandle)
        {
            lock (_received)
            {
                _rxEvent = eventHandle;
                SignalWaitingBytes();
            }

            return Status();
        }

        /// <summary>
        /// Waits at most the read timeout for bytes and returns those that came, 0 when none came.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            lock (_received)
            {
                if (_client == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;

                if (_received.Count == 0)
                    Monitor.Wait(_received, (int)_readTimeout);

                while (numBytesRead < numBytesToRead && _received.Count > 0)
                    dataBuffer[numBytesRead++] = _received.Dequeue();

                SignalWaitingBytes();
            }

            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            NetworkStream stream = _stream;
            if (stream == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            try
            {
                stream.Write(dataBuffer, 0, numBytesToWrite);
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException)
            {
                return FT_STATUS.FT_FAILED_TO_WRITE_DEVICE;
            }

            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Status()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        private void SignalWaitingBytes()
        {
            if (_rxEvent != null && _received.Count > 0)
                _rxEvent.Set();
        }

        /// <summary>
        /// Collects what the device side sends until the connection ends.
        /// </summary>
        private void Receive(object stream)
        {
            byte[] buffer = new byte[256];
            int count;

            try
            {
                while ((count = ((NetworkStream)stream).Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (_received)
                    {
                        for (int i = 0; i < count; i++)
                            _received.Enqueue(buffer[i]);

                        Monitor.PulseAll(_received);
                        SignalWaitingBytes();
                    }
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException)
            {
            }
        }
    }
}

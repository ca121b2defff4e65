/*
 * Exchanges framed, CRC-checked packets with a device on an FTDI USB serial port. OpenCOM
 * configures the port and starts a background read thread. The driver's RXCHAR notification wakes
 * that thread through the SyncEvents wake-up handle, and it decodes frames in DataReceived and
 * raises PacketReceived for each complete packet on that same thread. SendPacket builds and
 * escapes a frame in a shared write buffer and writes it. The _receivingOn, _sendingOn and
 * _closingOn flags let CloseCOM put off closing the port until a receive or send in progress ends,
 * and the exit event stops the read thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FTD2XX_NET;

namespace ZENVIRO
{
    class Protocol
    {
        #region Variable list

        /// <summary>
        /// Carries a decoded packet to PacketReceived handlers; a null packet is rejected with
        /// ArgumentNullException.
        /// </summary>
        public class PacketReceivedEventArgs : EventArgs
        {
            public Packet Packet { get; private set; }
            public PacketReceivedEventArgs(Packet packet)
            {
                if (null == packet)
                    throw new ArgumentNullException();

                this.Packet = packet;
            }
        }

        /// <summary>
        /// PacketReceivedEventHandler Delegate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args"></param>
        public delegate void PacketReceivedEventHandler(object sender, PacketReceivedEventArgs args);

        public event PacketReceivedEventHandler PacketReceived;
        /// <summary>
        /// Raises PacketReceived only when a handler is attached; handlers run on the read thread
        /// that decoded the packet.
        /// </summary>
        private void OnPacketReceived(PacketReceivedEventArgs e)
        {
            if (null != PacketReceived)
            {
                if (null == e)
                    throw new ArgumentNullException();

                PacketReceived(this, e);
            }
        }

        /// <summary>
        /// On the wire a packet is length low byte, length high byte, RxID, TxID, Command, data,
        /// then CRC high and low byte; the length counts all of these bytes, so a packet with 3
        /// data bytes has length 10.
        /// </summary>
        public class Packet
        {
            public const int MinimalLength = 7; //Length_1.Length_2.RxID.TxID.Command.CRC_1.CRC_2

            public readonly byte RxID;
            public readonly byte TxID;
            public readonly byte Command;
            /// <summary>
            /// Payload between Command and CRC, null when the packet has no data; the constructor
            /// stores the given array itself.
            /// </summary>
            public readonly byte[] Data;

            public Packet(byte rxID, byte txID, byte command, byte[] data)
            {
                this.RxID = rxID;
                this.TxID = txID;
                this.Command = command;
                this.Data = data;
            }
        }

        /// <summary>
        /// Receiver ID this side accepts; a packet with a good CRC addressed to any other ID is
        /// reported with FrameError as its command.
        /// </summary>
        private const byte PCID = 7;
        /// <summary>
        /// Command values put into reported packets for a wrong receiver ID and for a failed CRC
        /// check; such packets carry no data.
        /// </summary>
        private const byte FrameError = 0xFE;
        private const byte CRCError = 0x02;

        private FTDI _usb;

        public uint UsbWriteTimeout { get; set; }

        public uint UsbReadTimeout { get; set; }

        /// <summary>
        /// Read-session limit in milliseconds, counted from the last received byte or completed
        /// packet.
        /// </summary>
        public int TimeOut { get; set; }

        public string UsbDescription { get; set; }

        public uint UsbBaudrate { get; set; }

        /// <summary>
        /// Upper bound for the decoded length of a received packet and the length of a sent one;
        /// both buffers get this size.
        /// </summary>
        public readonly int BufferSize;    //Size of Packets + Frame symbols

        private byte[] _readBuffer;

        private byte[] _writeBuffer;

        private bool _closingOn;    //True, if the con. has to be closed (after some processing of the buffer)
                                    //false, if still processing
        private bool _receivingOn;
        private bool _sendingOn;
        // CloseCOM and the read thread check and set the flags above under this lock, so neither
        // closes the port while the other is about to use it.
        private readonly object _closeSync = new object();


        /// <summary>
        /// RTS line level applied on every open.
        /// </summary>
        private bool _rtsStatus;

        /// <summary>
        /// Contains the events for the read thread synchronization
        /// </summary>
        private SyncEvents _readSyncEvents;

        /// <summary>
        /// Created and started by each successful OpenCOM; runs DataReceived.
        /// </summary>
        private Thread _readThread;

        #endregion Variable list

        /// <summary>
        /// Defaults are a 5000 ms read session, 30 ms write and 40 ms read timeouts and 250000
        /// baud; the port is not opened here.
        /// </summary>
        public Protocol(int bufferSize = 512)
	    {
            this.TimeOut = 5000;

            this.BufferSize = bufferSize;

            this.UsbWriteTimeout = 30;

            this.UsbReadTimeout = 40;

            this.UsbDescription = "Torvavel Battery Charging System";

            this.UsbBaudrate = 250000;

            this._readBuffer = new byte[this.BufferSize];

            this._writeBuffer = new byte[this.BufferSize];

            this._closingOn = false;
    
            this._receivingOn = false;

            this._sendingOn = false;

            this._rtsStatus = false;

            this._readSyncEvents = new SyncEvents();

            this._usb = new FTDI();
	    }

        /// <summary>
        /// Signals the read thread to leave its wait, closes the port if no transfer is in
        /// progress, and waits for the thread to end.
        /// </summary>
        ~Protocol()
        {
            this._readSyncEvents.ExitThreadEvent.Set();

            this.CloseCOM();

            if (null != _readThread)
                if (_readThread.IsAlive)
                    _readThread.Join();
        }

        /// <summary>
        /// Reports whether a device matching UsbDescription can be opened, by opening it and
        /// closing it again at once.
        /// </summary>
        public bool CheckCOM()
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;

            if (string.IsNullOrEmpty(this.UsbDescription))
                return false;

            status = this._usb.OpenByDescription(this.UsbDescription);
            if (status != FTDI.FT_STATUS.FT_OK)
                return false;

            this._usb.Close();

            return true;
        }

        /// <summary>
        /// Opens the device matching UsbDescription and sets baud rate, timeouts, no flow control
        /// and 8 data bits. Returns false on an empty description, a zero baud rate or any failed
        /// setup step, closing the port again in that case. If the port is already open, nothing
        /// changes and true is returned.
        /// </summary>
        public bool OpenCOM()
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;

            if (string.IsNullOrEmpty(this.UsbDescription) || (0 == this.UsbBaudrate))
                return false;

            if (!this._usb.IsOpen)
            {
                this._receivingOn = false;

                this._closingOn = false;

                // Clears an earlier exit signal so the new read thread does not end at its first
                // wait.
                this._readSyncEvents.ExitThreadEvent.Reset();

                status = this._usb.OpenByDescription(this.UsbDescription);

                if (FTDI.FT_STATUS.FT_OK == status)
                {
                    // FT_OK is 0, so OR-ing each status keeps the result non-OK once any step
                    // fails; the SetRTS result is not included.
                    status |= this._usb.SetBaudRate(this.UsbBaudrate);

                    status |= this._usb.SetTimeouts(UsbReadTimeout, UsbWriteTimeout);

                    status |= this._usb.SetFlowControl(0x00, 0x00, 0x00);

                    status |= this._usb.SetDataCharacteristics(8, 0, 0);

                    this._usb.SetRTS(_rtsStatus);

                    // The driver signals the wake-up event when bytes arrive, which starts each
                    // read session.
                    status |= this._usb.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, _readSyncEvents.WakeUpEvent);
                }

                if (FTDI.FT_STATUS.FT_OK == status)
                {
                    _readThread = new Thread(DataReceived);
                    _readThread.Priority = ThreadPriority.Highest;
                    _readThread.IsBackground = true;
                    _readThread.Start();
                }
                else
                {
                    if (this._usb.IsOpen)
                        this._usb.Close();
                    return false;
                }
            }

            return this._usb.IsOpen;
        }

        /// <summary>
        /// Closes the port and signals the read thread to exit only when no receive or send is in
        /// progress. Otherwise _closingOn stays true, so the read thread or the next SendPacket
        /// closes the port later.
        /// </summary>
        public void CloseCOM()
        {
            lock (_closeSync)
            {
                if (this._usb.IsOpen)
                {
                    if (!_receivingOn && !_sendingOn)
                    {
                        this._usb.Close();
                        this._readSyncEvents.ExitThreadEvent.Set();
                    }
                }

                // False once the port is closed, true while the close is put off.
                this._closingOn = this._usb.IsOpen;
            }
        }

        public bool IsConnected()
        {
            return this._usb.IsOpen;
        }

        /// <summary>
        /// Read thread body. Each wake-up starts a session that reads one byte at a time. State 2
        /// looks for 0x00, state 1 expects the 0xFF that completes the 0x00 0xFF start marker, and
        /// state 0 collects packet bytes. Inside a frame, 0x00 is a prefix: 0x00 0x00 gives one
        /// data 0x00, 0x00 0xFF restarts the frame, and 0x00 followed by any other byte drops the
        /// frame.
        /// </summary>
        private void DataReceived()
        {
            int byteCounter = 0;
            bool checkMask = false;
            int frameState = 2;
            int packetLength = 0;
            uint countBytesRead = 0;
            byte[] rxByte = new byte[1];
            Stopwatch s = new Stopwatch();

            // WaitAny returns 0 for the exit event, which comes first in EventArray, and 1 for the
            // wake-up event, so the loop runs until exit is signalled.
            while (0 != WaitHandle.WaitAny(_readSyncEvents.EventArray))
            {
                byteCounter = 0;
                checkMask = false;
                frameState = 2;
                packetLength = 0;

                lock (_closeSync)
                {
                    // A port that CloseCOM closed after the wake-up ends the thread as well.
                    if (this._closingOn || !this._usb.IsOpen)
                    {
                        this._usb.Close();
                        return;
                    }

                    // Marks a receive in progress so CloseCOM puts off closing.
                    _receivingOn = true;
                }

                s.Restart();
                // Reads byte by byte, packet after packet, until no byte arrives for TimeOut ms;
                // each received byte restarts the stopwatch.
                while ((s.ElapsedMilliseconds < TimeOut) && (!this._closingOn))
                {
                    if (FTDI.FT_STATUS.FT_OK == this._usb.Read(rxByte, 1, ref countBytesRead))
                    {
                        // A read that returns no byte within UsbReadTimeout also ends the session.
                        if (1 != countBytesRead)
                            break;

                        s.Restart();
                        if (2 == frameState)
                        {
                            if (0x00 == rxByte[0])
                            {
                                frameState = 1;
                            }
                        }
                        else if (1 == frameState)
                        {
                            if (0xFF == rxByte[0])
                            {
                                frameState = 0;
                            }
                            else
                            {
                                frameState = 2;
                            }
                        }
                        else
                        {
                            if (0x00 == rxByte[0])
                            {
                                // The first 0x00 sets the flag and is not stored; a second one
                                // clears it, and the code below stores it as a single 0x00.
                                checkMask = !checkMask;
                            }
                            else if (checkMask)
                            {
                                if (0xFF == rxByte[0])
                                {
                                    // 0x00 0xFF inside a frame starts a new frame and drops the
                                    // bytes collected so far.
                                    byteCounter = 0;
                                    checkMask = false;
                                    continue;
                                }
                                else
                                {
                                    frameState = 2;
                                    byteCounter = 0;
                                    packetLength = 2;
                                    checkMask = false;
                                    continue;
                                }
                            }

                            if (!checkMask)
                            {
                                // Ends the session rather than write past the read buffer.
                                if (byteCounter >= this.BufferSize)
                                    break;
                                
                                this._readBuffer[byteCounter++] = rxByte[0];

                                if (byteCounter == 2)
                                {
                                    // The length is little-endian, so bytes 0x0A 0x00 give 10; a
                                    // length above BufferSize ends the session.
                                    packetLength = this._readBuffer[0] + (this._readBuffer[1] << 8);
                                    if (packetLength > this.BufferSize)
                                        break;
                                }
                                else if ((byteCounter > 2) && (byteCounter > packetLength - 1))
                                {
                                    // Reached once byteCounter equals packetLength and is at least
                                    // 3, for example on the 10th byte of a length-10 packet.
                                    try
                                    {
                                        // Running the CRC over the whole packet, its own CRC bytes
                                        // included, gives 0 for an intact packet because
                                        // SendPacket appends the CRC high byte first.
                                        if (0 == CalcCrc_16(_readBuffer, (uint)packetLength))
                                        {
                                            if (PCID == _readBuffer[2])
                                            {
                                                byte[] data = null;
                                                if (packetLength > Packet.MinimalLength)
                                                {
                                                    // Data is everything between Command and the two CRC
                                                    // bytes; for length 10 that is bytes 5 to 7.
                                                    data = new byte[packetLength - Packet.MinimalLength];
                                                    Array.Copy(this._readBuffer, 5, data, 0, packetLength - Packet.MinimalLength);
                                                }
                                                OnPacketReceived(new PacketReceivedEventArgs(new Packet(this._readBuffer[2], this._readBuffer[3], this._readBuffer[4], data)));
                                            }
                                            else
                                                OnPacketReceived(new PacketReceivedEventArgs(new Packet(this._readBuffer[2], this._readBuffer[3], FrameError, null)));
                                        }
                                        else
                                            OnPacketReceived(new PacketReceivedEventArgs(new Packet(this._readBuffer[2], this._readBuffer[3], CRCError, null)));
                                    }
                                    catch (ArgumentNullException)
                                    {
                                    }
                                    catch (IndexOutOfRangeException)
                                    {
                                    }
                                    // Decoding goes on with the bytes still buffered, as
                                    // no RXCHAR event may come for those.
                                    frameState = 2;
                                    byteCounter = 0;
                                    packetLength = 2;
                                    checkMask = false;
                                    s.Restart();
                                    continue;
                                }
                            }
                        }
                    }

                }

                // Clears the receive flag and, if CloseCOM put off closing during the session,
                // closes the port and ends the thread.
                lock (_closeSync)
                {
                    _receivingOn = false;

                    if (_closingOn)
                    {
                        this._usb.Close();
                        return;
                    }
                }

            }
        }

        /// <summary>
        /// Opens the port if needed, then writes one frame: 0x00 0xFF followed by the packet with
        /// every 0x00 byte doubled. Returns false for a null packet, a port that cannot be opened,
        /// a pending close, data longer than BufferSize minus 7, or a failed or short write.
        /// </summary>
        public bool SendPacket(Packet packet)
        {
            if (null == packet)
                return false;

            if (!this._usb.IsOpen)
                if (!this.OpenCOM())
                    return false;

            // A close put off by CloseCOM is completed here, and this send is dropped.
            if (this._closingOn)
            {
                this._usb.Close();
                this._readSyncEvents.ExitThreadEvent.Set();
                return false;
            }

            uint bytesSend = 0;
            int packetLength = 0;
            uint crc = 0;
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OTHER_ERROR;

            // Marks a send in progress so CloseCOM puts off closing; each later return clears it
            // first.
            _sendingOn = true;
            if (null == packet.Data)
            {
                packetLength = Protocol.Packet.MinimalLength;
            }
            else
            {
                packetLength = Protocol.Packet.MinimalLength + packet.Data.Length;
                if (packet.Data.Length > (BufferSize - Protocol.Packet.MinimalLength))
                {
                    _sendingOn = false;
                    return false;
                }
                Array.Copy(packet.Data, 0, this._writeBuffer, 5, packet.Data.Length);
            }

            // The length goes out little-endian, the CRC below big-endian.
            this._writeBuffer[0] = (byte)packetLength;
            this._writeBuffer[1] = (byte)(packetLength >> 8);

            this._writeBuffer[2] = packet.RxID;
            this._writeBuffer[3] = packet.TxID;
            this._writeBuffer[4] = packet.Command;

            try
            {
                // The CRC covers every byte before its own two.
                crc = CalcCrc_16(_writeBuffer, (uint)(packetLength - 2));
            }
            catch (Exception)
            {
                _sendingOn = false;
                return false;
            }

            this._writeBuffer[packetLength - 2] = (byte)(crc >> 8);
            this._writeBuffer[packetLength - 1] = (byte)(crc);

            List<byte> escapedWriteBuffer = new List<byte>();

            escapedWriteBuffer.Add(0x00);
            escapedWriteBuffer.Add(0xFF);
            // Length bytes 07 00 go out as 07 00 00, so the receiver does not read a data 0x00 as
            // a marker prefix; the start marker itself is added unescaped.
            for (int i = 0; i < packetLength; i++)
            {
                escapedWriteBuffer.Add(this._writeBuffer[i]);
                if (0x00 == this._writeBuffer[i])
                    escapedWriteBuffer.Add(0x00);
            }

            if (this._usb.IsOpen)
            {
                status = this._usb.Write(escapedWriteBuffer.ToArray(), escapedWriteBuffer.Count, ref bytesSend);
                if (FTDI.FT_STATUS.FT_OK != status)
                {
                    _sendingOn = false;
                    // A failed write closes the port, or leaves the close pending if a receive is
                    // in progress.
                    this.CloseCOM();
                }
                // Fewer bytes written than the frame holds counts as a failure.
                if ((uint)escapedWriteBuffer.Count != bytesSend)
                    status = FTDI.FT_STATUS.FT_FAILED_TO_WRITE_DEVICE;
            }
            else
                status = FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED;

            _sendingOn = false;

            if (FTDI.FT_STATUS.FT_OK != status)
                return false;

            return true;
        }

        /// <summary>
        /// Bitwise CRC-16 over the first count bytes, most significant bit first, polynomial
        /// 0x8005, starting value 0. Each bit that differs from the CRC's top bit shifts the CRC
        /// and XORs 0x8005; otherwise the CRC is only shifted. The single byte 0x01 leaves the CRC
        /// 0 for seven bits and gives 0x8005 on the last. Throws for a null buffer or a count
        /// larger than the buffer.
        /// </summary>
        public ushort CalcCrc_16(byte[] buffer, uint count)
        {
            ushort crc = 0;
            byte i=0;
            uint stelle = 0;

            ushort crc_test = 0, b_test = 0;

            if (null == buffer)
                throw new ArgumentNullException();

            if (count > buffer.Length)
                throw new IndexOutOfRangeException();


            do
            {
                for (i = 8; i > 0; i--)
                {
                    crc_test = (ushort)((crc) & 32768);
                    b_test = (ushort)((buffer[stelle] >> (i - 1)) & 1);
                    if ((crc_test == 32768) != (b_test == 1))
                    {
                        crc = (ushort)((crc << 1) ^ 32773);
                    }
                    else
                        crc <<= 1;
                }
                stelle++;
                count--;
            } while (0 < count);

            return crc;
        }
    }
}

/*
 * Simulates the device end of the link over a loopback TCP connection, so tests can script what
 * the program receives. The constructor publishes its ephemeral port in FTD2XX_DEVICE, so it must
 * run before the program opens the device. The connection is accepted on the first read or write
 * and kept until Dispose. Frames start with 0x00 0xFF and send each zero byte of the packet twice.
 * The static helpers build and undo that format, while ReadFrame and Answer consume the program's
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENVIRO.Tests
{
    /// <summary>
    /// Plays the dongle's device side: listens on 127.0.0.1 and points FTD2XX_DEVICE, which the
    /// FTD2XX_NET stand-in connects to, at itself. The variable is process-wide, so tests run one
    /// at a time.
    /// </summary>
    sealed class FakeDevice : IDisposable
    {
        public const byte PC = 7;

        private readonly TcpListener _listener;
        private TcpClient _client;
        private NetworkStream _stream;

        public FakeDevice()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Environment.SetEnvironmentVariable("FTD2XX_DEVICE", "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port);
        }

        private NetworkStream Stream
        {
            get
            {
                if (_stream == null)
                {
                    // Waits at most 5 seconds, so a program that never connects fails the test
                    // instead of hanging it.
                    Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(5000), "the program did not connect");
                    _client = accept.Result;
                    _stream = _client.GetStream();
                    // A read that stalls past 5 seconds throws rather than blocking the test
                    // forever.
                    _stream.ReadTimeout = 5000;
                }
                return _stream;
            }
        }

        /// <summary>
        /// The next frame as it is on the wire: frame start, escaped packet.
        /// </summary>
        public byte[] ReadFrame()
        {
            List<byte> wire = new List<byte> { ReadByte(), ReadByte() };
            List<byte> packet = new List<byte>();
            // Loops until the two unescaped length bytes are present and the packet reaches the
            // little-endian length they hold; length bytes 07 00 mean seven packet bytes in all.
            while (packet.Count < 2 || packet.Count < packet[0] + (packet[1] << 8))
            {
                byte value = ReadByte();
                wire.Add(value);
                // A zero is followed on the wire by a second zero, which goes into wire but not
                // into packet, so the count covers unescaped bytes only.
                if (value == 0)
                    wire.Add(ReadByte());
                packet.Add(value);
            }
            return wire.ToArray();
        }

        /// <summary>
        /// Reads the frame of the command, then answers it.
        /// </summary>
        public void Answer(byte command, params byte[] data)
        {
            // The request is discarded unchecked; only its arrival is awaited.
            ReadFrame();
            Send(Frame(PC, command, data));
        }

        public void Send(byte[] bytes)
        {
            Stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Length, receiver, transmitter (the dongle), command, data and CRC, unescaped.
        /// </summary>
        public static byte[] Packet(byte receiver, byte command, byte[] data)
        {
            // Two length bytes, receiver, transmitter, command and two CRC bytes make seven; two
            // data bytes give 9, sent as 09 00.
            int length = 7 + data.Length;
            List<byte> packet = new List<byte> { (byte)length, (byte)(length >> 8), receiver, 6, command };
            packet.AddRange(data);
            // The CRC covers everything before it, length bytes included, and is appended high
            // byte first.
            ushort crc = Crc(packet);
            packet.Add((byte)(crc >> 8));
            packet.Add((byte)crc);
            return packet.ToArray();
        }

        public static byte[] Escape(byte[] packet)
        {
            List<byte> wire = new List<byte> { 0x00, 0xFF };
            foreach (byte value in packet)
            {
                wire.Add(value);
                if (value == 0)
                    wire.Add(0);
            }
            return wire.ToArray();
        }

        public static byte[] Frame(byte receiver, byte command, params byte[] data)
        {
            return Escape(Packet(receiver, command, data));
        }

        public static byte[] Unescape(byte[] frame)
        {
            List<byte> packet = new List<byte>();
            // Starts after the frame-start bytes and skips the copy after each zero, so 00 FF 07
            // 00 00 gives 07 00.
            for (int i = 2; i < frame.Length; i++)
            {
                packet.Add(frame[i]);
                if (frame[i] == 0)
                    i++;
            }
            return packet.ToArray();
        }

        public void Dispose()
        {
            // Cleared so that a later test without a FakeDevice does not connect to this closed
            // port.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICE", null);
            if (_client != null)
                _client.Close();
            _listener.Stop();
        }

        private byte ReadByte()
        {
            int value = Stream.ReadByte();
            // ReadByte returns -1 once the program closes the connection.
            Assert.True(value >= 0, "the connection ended");
            return (byte)value;
        }

        /// <summary>
        /// CRC-16, polynomial 0x8005, initial value 0, most significant bit first.
        /// </summary>
        private static ushort Crc(IEnumerable<byte> bytes)
        {
            int crc = 0;
            foreach (byte value in bytes)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    // The bit shifted out is compared with the next data bit, and the polynomial
                    // is applied when they differ; for the single byte 0x01, the first seven bits
                    // leave 0 and the last gives 0x8005.
                    bool top = (crc & 0x8000) != 0;
                    crc = (crc << 1) & 0xFFFF;
                    if (top != (((value >> bit) & 1) == 1))
                        crc ^= 0x8005;
                }
            }
            return (ushort)crc;
        }
    }
}

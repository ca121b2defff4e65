/*
 * Drives Commands and its Protocol against a FakeDevice and checks both the bytes on the wire and
 * the events raised. Every Commands event is recorded in arrival order into one blocking queue.
 * Next takes exactly one recorded event and asserts its name and type, so an unexpected event that
 * arrives first fails the test. Tests read frames from the device, hand it answers or hand-built,
 * damaged or cut-off frames, and then wait for the matching event. Two tests reach into Protocol's
 * private fields by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using static ZENVIRO.Commands;

namespace ZENVIRO.Tests
{
    /// <summary>
    /// Commands and its Protocol, as the updater uses them, against a device played by the test.
    /// </summary>
    public class CommandsTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so this queue starts empty
        /// every time. It is filled from whatever threads raise the Commands events.
        /// </summary>
        private readonly BlockingCollection<Tuple<string, EventArgs>> _events = new BlockingCollection<Tuple<string, EventArgs>>();

        /// <summary>
        /// Subscribes to all ten events. Any event a test does not expect still lands in the queue,
        /// and the next call to Next fails on the name.
        /// </summary>
        private Commands NewCommands()
        {
            Commands commands = new Commands();
            commands.MemoryDataReceived += (sender, args) => Add("MemoryDataReceived", args);
            commands.UpdateToolVersionReceived += (sender, args) => Add("UpdateToolVersionReceived", args);
            commands.AesDataReceived += (sender, args) => Add("AesDataReceived", args);
            commands.DisplaySoftwareInfoReceived += (sender, args) => Add("DisplaySoftwareInfoReceived", args);
            commands.DisplayConfigInfoReceived += (sender, args) => Add("DisplayConfigInfoReceived", args);
            commands.DisplayHardwareInfoReceived += (sender, args) => Add("DisplayHardwareInfoReceived", args);
            commands.ResponseReceived += (sender, args) => Add("ResponseReceived", args);
            commands.CommandError += (sender, args) => Add("CommandError", args);
            commands.TimeoutOccured += (sender, args) => Add("TimeoutOccured", args);
            commands.SendError += (sender, args) => Add("SendError", args);
            return commands;
        }

        private void Add(string name, EventArgs args)
        {
            _events.Add(Tuple.Create(name, args));
        }

        /// <summary>
        /// Waits at most 3000 ms. The name is checked before the type, so a wrong event is reported
        /// by its name.
        /// </summary>
        private T Next<T>(string name) where T : EventArgs
        {
            Tuple<string, EventArgs> next;
            Assert.True(_events.TryTake(out next, 3000), "no event came");
            Assert.Equal(name, next.Item1);
            return Assert.IsType<T>(next.Item2);
        }

        private void AssertCommandError(ECommands command, EAnswers answer)
        {
            CommandEventArgs error = Next<CommandEventArgs>("CommandError");
            Assert.Equal(command, error.Command);
            Assert.Equal(answer, error.Answer);
        }

        /// <summary>
        /// Bytes(16, 16) yields 16 through 31. Values above 255 wrap because of the byte cast.
        /// </summary>
        private static byte[] Bytes(int first, int count)
        {
            return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void CommandFrameOnTheWire()
        {
            using (FakeDevice device = new FakeDevice())
            {
                // The length 9 counts the two length bytes, the two IDs, the command, the two
                // address bytes and the two CRC bytes. The 0xFF of the start marker is not
                // doubled.
                NewCommands().Charger_ReadEEPROM(0x0010);

                // 0x00 0xFF, length 9 low byte first, charger, PC, command, address, CRC high byte
                // first; every 0x00 doubled.
                Assert.Equal(new byte[] { 0x00, 0xFF, 0x09, 0x00, 0x00, 0x02, 0x07, 0x52, 0x00, 0x00, 0x10, 0x61, 0x68 }, device.ReadFrame());
            }
        }

        [Fact]
        public void AnswersAreDecodedIntoTheirEvents()
        {
            using (FakeDevice device = new FakeDevice())
            {
                Commands commands = NewCommands();

                commands.Charger_ReadEEPROM(0x0010);
                // The answer code 0x00 is OK. The address 0x00 0x10 is echoed back, and 0x12 0x34
                // becomes Data 0x1234, high byte first.
                device.Answer(0x00, 0x00, 0x10, 0x12, 0x34);
                MemoryDataEventArgs memory = Next<MemoryDataEventArgs>("MemoryDataReceived");
                Assert.Equal(ECommands.ChargerReadEEPROM, memory.Command);
                Assert.Equal(0x1234, memory.Data);

                commands.Charger_ReadFlash(0x3F00);
                // 0xFF 0xFE reads as -2, so Data holds the two bytes as a signed 16-bit value.
                device.Answer(0x00, 0x3F, 0x00, 0xFF, 0xFE);
                Assert.Equal(-2, Next<MemoryDataEventArgs>("MemoryDataReceived").Data);

                commands.ReadUpdateToolVersion();
                device.Answer(0x00, 1, 2, 3);
                UpdateToolVersionEventArgs version = Next<UpdateToolVersionEventArgs>("UpdateToolVersionReceived");
                Assert.Equal(new byte[] { 1, 2, 3 }, new[] { version.Major, version.Minor, version.Build });

                commands.ReadAes();
                // Of the 32 answer bytes, the first 16 are the key and the last 16 are the IV.
                device.Answer(0x00, Bytes(0, 32));
                AesDataEventArgs aes = Next<AesDataEventArgs>("AesDataReceived");
                Assert.Equal(Bytes(0, 16), aes.Key);
                Assert.Equal(Bytes(16, 16), aes.Iv);

                commands.Display_GetSoftwareInfo();
                // The compiler version comes low byte first, so 0x34 0x12 gives 0x1234, unlike
                // memory data. The 19 bytes that follow split into an 11-byte date and an 8-byte
                // time, then come major, minor and build.
                device.Answer((byte)EAnswers.SofwareInfo, new byte[] { 0x34, 0x12 }.Concat(Bytes(40, 19)).Concat(new byte[] { 4, 5, 6 }).ToArray());
                DisplaySoftwareInfo software = Next<DisplaySoftwareInfoEventArgs>("DisplaySoftwareInfoReceived").DisplaySoftwareInfo;
                Assert.Equal(0x1234, software.CompilerVersion);
                Assert.Equal(Bytes(40, 11), software.CompilationDate);
                Assert.Equal(Bytes(51, 8), software.CompilationTime);
                Assert.Equal(new byte[] { 4, 5, 6 }, new[] { software.Major, software.Minor, software.Build });

                commands.Display_GetConfigInfo();
                // The 52 bytes split 16, 20 and 16 into article number, serial number and setup
                // number.
                device.Answer((byte)EAnswers.ConfigInfo, Bytes(1, 52));
                DisplayConfigInfo config = Next<DisplayConfigInfoEventArgs>("DisplayConfigInfoReceived").DisplayConfigInfo;
                Assert.Equal(Bytes(1, 16), config.ArticleNumber);
                Assert.Equal(Bytes(17, 20), config.DeviceSerialNumber);
                Assert.Equal(Bytes(37, 16), config.SetupNumber);

                commands.Display_GetHardwareInfo();
                // The 44 bytes split 8, 16 and 20 into hardware version, print article number and
                // print serial number.
                device.Answer((byte)EAnswers.HardwareInfo, Bytes(1, 44));
                DisplayHardwareInfo hardware = Next<DisplayHardwareInfoEventArgs>("DisplayHardwareInfoReceived").DisplayHardwareInfo;
                Assert.Equal(Bytes(1, 8), hardware.HardwareVersion);
                Assert.Equal(Bytes(9, 16), hardware.PrintArticleNumber);
                Assert.Equal(Bytes(25, 20), hardware.PrintSerialNumber);

                commands.CheckCommunication();
                // An answer with no data raises ResponseReceived with the command that was sent
                // and the answer code.
                device.Answer(0x00);
                CommandEventArgs response = Next<CommandEventArgs>("ResponseReceived");
                Assert.Equal(ECommands.CheckCommunication, response.Command);
                Assert.Equal(EAnswers.OK, response.Answer);
            }
        }

        [Fact]
        public void FaultyAnswersGiveCommandError()
        {
            using (FakeDevice device = new FakeDevice())
            {
                Commands commands = NewCommands();

                commands.ReadAes();
                // A ReadAes answer carries 16 bytes where 32 are needed, which gives FrameError.
                device.Answer(0x00, Bytes(0, 16));
                AssertCommandError(ECommands.ReadAes, EAnswers.FrameError);

                commands.CheckCommunication();
                // The command's frame is taken off the wire before the hand-built answer is sent.
                device.ReadFrame();
                byte[] damaged = FakeDevice.Packet(FakeDevice.PC, 0x00, new byte[0]);
                // The low bit of the last unescaped byte, the CRC, is flipped before escaping.
                // Framing stays valid and only the CRC check fails.
                damaged[damaged.Length - 1] ^= 0x01;
                device.Send(FakeDevice.Escape(damaged));
                AssertCommandError(ECommands.CheckCommunication, EAnswers.CRCError);

                commands.CheckCommunication();
                device.ReadFrame();
                // Apart from carrying the display's ID where the PC's ID stands in a good answer,
                // this frame is well formed, and that alone gives FrameError.
                device.Send(FakeDevice.Frame((byte)EIDs.Display, 0x00));
                AssertCommandError(ECommands.CheckCommunication, EAnswers.FrameError);

                commands.CheckCommunication();
                // The device's CMDError answer comes back unchanged as the Answer of CommandError.
                device.Answer((byte)EAnswers.CMDError);
                AssertCommandError(ECommands.CheckCommunication, EAnswers.CMDError);
            }
        }

        [Fact]
        public void UnansweredOrUnsentCommandsAreReported()
        {
            using (FakeDevice device = new FakeDevice())
            {
                Commands commands = NewCommands();
                // The device reads the frame but never answers, so after 200 ms TimeoutOccured
                // reports the command that was pending.
                commands.TimeoutValue = 200;
                commands.Charger_LeaveProgrammingMode();
                device.ReadFrame();
                Assert.Equal(ECommands.ChargerLeaveProgrammingMode, Next<SendErrorEventArgs>("TimeoutOccured").Command);

                // A new timeout value must not fire the spent timer again.
                commands.TimeoutValue = 300;
                Tuple<string, EventArgs> spurious;
                // Waits 800 ms, longer than the new 300 ms value, so a restarted timer would fire
                // within this window.
                Assert.False(_events.TryTake(out spurious, 800), "a timeout came with no command pending");
            }

            // The device has been disposed at this point, so sending fails and SendError names the
            // command.
            NewCommands().CheckCommunication();
            Assert.Equal(ECommands.CheckCommunication, Next<SendErrorEventArgs>("SendError").Command);
        }

        [Fact]
        public void CloseDeferredBySendEndsTheReadThread()
        {
            using (FakeDevice device = new FakeDevice())
            {
                Protocol protocol = new Protocol();
                Assert.True(protocol.OpenCOM());
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // GetField returns null for a missing name, so renaming _readThread or _sendingOn
                // makes this test throw rather than fail an assertion.
                Thread reader = (Thread)typeof(Protocol).GetField("_readThread", flags).GetValue(protocol);
                FieldInfo sending = typeof(Protocol).GetField("_sendingOn", flags);

                // CloseCOM during a send only marks the close; the next SendPacket carries it out.
                sending.SetValue(protocol, true);
                protocol.CloseCOM();
                sending.SetValue(protocol, false);
                // The close marked while sending runs at this send, so the packet is not sent and
                // SendPacket returns false.
                Assert.False(protocol.SendPacket(new Protocol.Packet(2, 7, 0, null)));

                Assert.False(protocol.IsConnected());
                // Join returns false if the read thread still runs after 3000 ms.
                Assert.True(reader.Join(3000), "the read thread still runs after the close");
            }
        }

        [Fact]
        public void FlashPageCrcByteOrderAndResend()
        {
            using (FakeDevice device = new FakeDevice())
            {
                Commands commands = NewCommands();
                // Only the first 4 bytes are sent. The trailing 0xEE proves the length argument,
                // not the array length, limits the data.
                byte[] page = { 1, 2, 3, 4, 0xEE };

                // The CRC of 1, 2, 3, 4 is 0x9E33: the charger takes it low byte first.
                commands.Charger_WriteFlashPage(0x0105, page, 4);
                byte[] frame = device.ReadFrame();
                // Skip and Take compare the IDs, command 0x5D, address, data and CRC. The address
                // 0x0105 goes out as 0x05 0x01, low byte first, unlike the EEPROM read address.
                Assert.Equal(new byte[] { 0x02, 0x07, 0x5D, 0x05, 0x01, 1, 2, 3, 4, 0x33, 0x9E }, FakeDevice.Unescape(frame).Skip(2).Take(11));

                // The resend must be byte-identical to the frame just read.
                commands.SendLastPacket();
                Assert.Equal(frame, device.ReadFrame());

                // The display takes it high byte first.
                commands.Display_WriteFlashPage(0x0105, page, 4);
                // The display takes ID 0x03 and command 0xF9, with the same address order and the
                // same CRC value reversed.
                Assert.Equal(new byte[] { 0x03, 0x07, 0xF9, 0x05, 0x01, 1, 2, 3, 4, 0x9E, 0x33 }, FakeDevice.Unescape(device.ReadFrame()).Skip(2).Take(11));
            }
        }

        [Fact]
        public void FrameStartInsideAFrameRestartsDecoding()
        {
            using (FakeDevice device = new FakeDevice())
            {
                NewCommands().CheckCommunication();
                device.ReadFrame();

                // A frame cut off after its sixth byte is followed directly by a whole frame. The
                // decoder must drop the partial frame on the new start marker.
                byte[] broken = FakeDevice.Frame(FakeDevice.PC, 0x00, 1, 2, 3).Take(6).ToArray();
                device.Send(broken.Concat(FakeDevice.Frame(FakeDevice.PC, 0x00)).ToArray());

                // Next takes the first recorded event, so an error raised for the broken part
                // would fail here on the name.
                Assert.Equal(ECommands.CheckCommunication, Next<CommandEventArgs>("ResponseReceived").Command);
            }
        }
    }
}

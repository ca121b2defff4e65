/*
 * Builds command packets for charger and display devices, sends them through a Protocol instance
 * and turns each reply into typed events. Every public command method records its command in
 * LastCommand and then calls SendPacket. SendPacket keeps the packet for SendLastPacket and, when
 * the send succeeds, restarts a one-shot timeout timer. When Protocol raises PacketReceived, the
 * timer is stopped, and the reply's answer code (plus LastCommand for OK answers) decides which
 * event is raised and how the payload bytes are sliced. If no packet arrives before the timer
 * fires, TimeoutOccured reports LastCommand, so a reply is always read against whichever command
 * was sent most recently.
 */
using System;
using System.Linq;
using System.Timers;

namespace ZENVIRO
{
    /// <summary>
    /// This class provides the definition of all commands, which could be send to BELROTIA devices (display, charger).
    /// </summary>
    internal class Commands
    {
        /// <summary>
        /// Standard value for the communication timeout in milli seconds.
        /// It should have a value higher as 50ms.
        /// </summary>
        public const int TimeOutStandardValue = 1000;

        /// <summary>
        /// Sends every packet built here and raises PacketReceived for incoming replies; it also
        /// computes the CRC that the flash page commands append.
        /// </summary>
        private Protocol _prot;
        /// <summary>
        /// The packet most recently built by SendPacket. It is stored even when its send failed, so
        /// SendLastPacket can transmit the same bytes again. It stays null until the first command
        /// is sent.
        /// </summary>
        private Protocol.Packet _lastPacket;

        /// <summary>
        /// One-shot timer (AutoReset is false) that is started after each successful send and
        /// stopped as soon as any packet arrives; its Elapsed event is what reports a timeout.
        /// </summary>
        private Timer _timeoutTimer;
        /// <summary>
        /// Timeout in milliseconds, copied into the timer's Interval by the TimeoutValue setter.
        /// </summary>
        private int _timeoutValue;

        /// <summary>
        /// Set by every command method before its packet is built, and read when a reply or timeout
        /// arrives. SendLastPacket does not change it, so a resent packet is still matched against
        /// the same command.
        /// </summary>
        public ECommands LastCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Must be greater than zero, because System.Timers.Timer throws ArgumentException for an
        /// Interval of zero or less.
        /// </summary>
        public int TimeoutValue
        {
            get
            {
                return _timeoutValue;
            }
            set
            {
                this._timeoutValue = value;
                if (this._timeoutTimer != null)
                {
                    // A one-shot timer that has fired keeps its underlying timer, which a new
                    // Interval would re-arm; Start and Stop release it when no command is pending.
                    if (!this._timeoutTimer.Enabled)
                    {
                        this._timeoutTimer.Start();
                        this._timeoutTimer.Stop();
                    }
                    // If a command is pending and the timer is enabled, assigning Interval
                    // restarts the countdown with the new value instead of keeping the time
                    // already elapsed.
                    this._timeoutTimer.Interval = _timeoutValue;
                }
            }
        }

        public event SendErrorEventHandler SendError;
        /// <summary>
        /// Every On... method in this class follows this pattern: with no handler attached nothing
        /// happens, and a null argument only throws when a handler is present. Handlers run on
        /// whatever thread raised the condition: the thread Protocol uses for PacketReceived for
        /// replies, and a thread-pool thread for timeouts.
        /// </summary>
        private void OnSendError(SendErrorEventArgs e)
        {
            if (SendError != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                SendError(this, e);
            }
        }

        public event CommandErrorEventHandler CommandError;
        private void OnCommandError(CommandEventArgs e)
        {
            if (CommandError != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                CommandError(this, e);
            }
        }

        public event ResponseReceivedEventHandler ResponseReceived;
        private void OnResponseReceived(CommandEventArgs e)
        {
            if (ResponseReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                ResponseReceived(this, e);
            }
        }

        public event SendErrorEventHandler TimeoutOccured;
        private void OnTimeoutOccured(SendErrorEventArgs e)
        {
            if (TimeoutOccured != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                TimeoutOccured(this, e);
            }
        }

        public event UpdateToolVersionReceivedEventHandler UpdateToolVersionReceived;
        private void OnUpdateToolVersionReceived(UpdateToolVersionEventArgs e)
        {
            if (UpdateToolVersionReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                UpdateToolVersionReceived(this, e);
            }
        }

        public event MemoryDataReceivedEventHandler MemoryDataReceived;
        private void OnMemoryDataReceived(MemoryDataEventArgs e)
        {
            if (MemoryDataReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                MemoryDataReceived(this, e);
            }
        }

        public event DisplayHardwareInfoEventHandler DisplayHardwareInfoReceived;
        private void OnDisplayHardwareInfoReceived(DisplayHardwareInfoEventArgs e)
        {
            if (DisplayHardwareInfoReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                DisplayHardwareInfoReceived(this, e);
            }
        }

        public event DisplaySoftwareInfoEventHandler DisplaySoftwareInfoReceived;
        private void OnDisplaySoftwareInfoReceived(DisplaySoftwareInfoEventArgs e)
        {
            if (DisplaySoftwareInfoReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                DisplaySoftwareInfoReceived(this, e);
            }
        }

        public event DisplayConfigInfoEventHandler DisplayConfigInfoReceived;
        private void OnDisplayConfigInfoReceived(DisplayConfigInfoEventArgs e)
        {
            if (DisplayConfigInfoReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                DisplayConfigInfoReceived(this, e);
            }
        }

        public event AesDataEventHandler AesDataReceived;
        private void OnAesDataReceived(AesDataEventArgs e)
        {
            if (AesDataReceived != null)
            {
                if (e == null)
                    throw new ArgumentNullException();

                AesDataReceived(this, e);
            }
        }

        public Commands()
        {
            // The received-packet handler is attached here, before any command can be sent, so
            // every reply from now on passes through _prot_PacketReceived.
            _prot = new Protocol(512);
            _prot.PacketReceived += new Protocol.PacketReceivedEventHandler(_prot_PacketReceived);

            _timeoutTimer = new Timer();
            _timeoutTimer.Elapsed += new ElapsedEventHandler(_timeoutTimer_Elapsed);
            // With AutoReset off, the timer fires at most once per start. A silent device
            // therefore yields one TimeoutOccured per sent command rather than a repeating one.
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Stop();
            GC.KeepAlive(_timeoutTimer);

            // Going through the property sets the timer's Interval to 1000 ms. The timer itself
            // does not run until the first successful send.
            TimeoutValue = TimeOutStandardValue;
        }

        /// <summary>
        /// Runs on a thread-pool thread when no packet arrived within TimeoutValue after the last
        /// successful send. It reports whatever LastCommand holds at that moment.
        /// </summary>
        private void _timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OnTimeoutOccured(new SendErrorEventArgs(this.LastCommand));
        }

        private void _prot_PacketReceived(object sender, Protocol.PacketReceivedEventArgs args)
        {
            // Stopping first means any received packet, even an ignored PacketInfo, cancels the
            // pending timeout for the current command.
            _timeoutTimer.Stop();
            // The packet's command byte is read as an answer code. A byte that matches no EAnswers
            // member still casts and falls through to the default branch.
            EAnswers response = (EAnswers)args.Packet.Command;

            switch (response)
            {
                case EAnswers.OK:
                    // For an OK answer, the payload layout depends on the command sent last.
                    // Commands with no case below are reported through ResponseReceived with OK
                    // and no payload.
                    switch (LastCommand)
                    {
                        case ECommands.ChargerReadRAM:
                        case ECommands.ChargerReadEEPROM:
                        case ECommands.ChargerReadFlash:
                        case ECommands.ChargerReadLockbits:
                            // The payload needs at least 4 bytes, but only bytes 2 and 3 are used;
                            // bytes 0 and 1 are skipped.
                            if (args.Packet.Data != null &&
                                args.Packet.Data.Length >= 4)
                            {
                                short data;

                                // Big-endian: Data[2] is the high byte and Data[3] the low byte,
                                // so 0x12, 0x34 gives 0x1234. The cast to short makes values from
                                // 0x8000 up negative; for example 0xFF, 0xFE gives -2.
                                data = (short)((args.Packet.Data[2] << 8) + args.Packet.Data[3]);
                                OnMemoryDataReceived(new MemoryDataEventArgs(this.LastCommand, data));
                            }
                            else
                            {
                                OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                            }
                            break;
                        case ECommands.ReadAes:
                            // The payload needs 32 bytes: the first 16 become the key and the next
                            // 16 the IV. Any bytes beyond 32 are ignored.
                            if (args.Packet.Data != null &&
                                args.Packet.Data.Length >= 32)
                            {
                                byte[] key, iv;
                                key = new byte[16];
                                iv = new byte[16];

                                // The key and IV are copied into arrays allocated for this reply,
                                // so handlers get their own buffers separate from the packet's
                                // Data array.
                                Array.Copy(args.Packet.Data, 0, key, 0, key.Length);
                                Array.Copy(args.Packet.Data, key.Length, iv, 0, iv.Length);

                                OnAesDataReceived(new AesDataEventArgs(key, iv));
                            }
                            else
                            {
                                OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                            }
                            break;
                        // The first three payload bytes are passed in order as major, minor and
                        // build; any further bytes are ignored.
                        case ECommands.ReadUpdateToolVersion:
                            if (args.Packet.Data != null &&
                                args.Packet.Data.Length >= 3)
                            {
                                OnUpdateToolVersionReceived(new UpdateToolVersionEventArgs(args.Packet.Data[0],
                                                                                           args.Packet.Data[1],
                                                                                           args.Packet.Data[2]));
                            }
                            else
                            {
                                OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                            }
                            break;
                        default:
                            OnResponseReceived(new CommandEventArgs(this.LastCommand, EAnswers.OK));
                            break;
                    }
                    break;
                // The minimum is 11 + 8 + 5 = 24 bytes, matching DisplaySoftwareInfo.Length, so
                // indices 21 to 23 read below are the last three of those 24. This branch keys on
                // the answer code, not on LastCommand.
                case EAnswers.SofwareInfo:
                    if (args.Packet.Data != null &&
                        args.Packet.Data.Length >= (DisplaySoftwareInfo.CompilationDateLength + DisplaySoftwareInfo.CompilationTimeLength + 5))
                    {
                        DisplaySoftwareInfo displaySoftwareInfo;
                        displaySoftwareInfo = new DisplaySoftwareInfo();
                        // The compiler version is little-endian: Data[0] is the low byte and
                        // Data[1] the high byte, so 0x34, 0x12 gives 0x1234.
                        displaySoftwareInfo.CompilerVersion = args.Packet.Data[0];
                        displaySoftwareInfo.CompilerVersion |= (short)(args.Packet.Data[1] << 8);
                        // The date fills bytes 2 to 12 (11 bytes) and the time bytes 13 to 20 (8
                        // bytes). Both are copied as raw bytes with no text decoding.
                        Array.Copy(args.Packet.Data, 2, displaySoftwareInfo.CompilationDate, 0, displaySoftwareInfo.CompilationDate.Length);
                        Array.Copy(args.Packet.Data, 2 + displaySoftwareInfo.CompilationDate.Length, displaySoftwareInfo.CompilationTime, 0, displaySoftwareInfo.CompilationTime.Length);
                        displaySoftwareInfo.Major = args.Packet.Data[21];
                        displaySoftwareInfo.Minor = args.Packet.Data[22];
                        displaySoftwareInfo.Build = args.Packet.Data[23];

                        OnDisplaySoftwareInfoReceived(new DisplaySoftwareInfoEventArgs(displaySoftwareInfo));
                    }
                    else
                    {
                        OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                    }
                    break;
                // Requires 16 + 20 + 16 = 52 bytes: the article number comes from bytes 0 to 15,
                // the device serial number from 16 to 35 and the setup number from 36 to 51.
                case EAnswers.ConfigInfo:
                    if (args.Packet.Data != null &&
                        args.Packet.Data.Length >= (DisplayConfigInfo.ArticleNumberLength + DisplayConfigInfo.DeviceSerialNumberLength + DisplayConfigInfo.SetupNumberLength))
                    {
                        DisplayConfigInfo displayConfigInfo;
                        displayConfigInfo = new DisplayConfigInfo();
                        // Copy counts and offsets come from the freshly allocated arrays' Length
                        // values, which equal the Length constants tested above.
                        Array.Copy(args.Packet.Data, 0, displayConfigInfo.ArticleNumber, 0, displayConfigInfo.ArticleNumber.Length);
                        Array.Copy(args.Packet.Data, displayConfigInfo.ArticleNumber.Length, displayConfigInfo.DeviceSerialNumber, 0, displayConfigInfo.DeviceSerialNumber.Length);
                        Array.Copy(args.Packet.Data, displayConfigInfo.ArticleNumber.Length + displayConfigInfo.DeviceSerialNumber.Length, displayConfigInfo.SetupNumber, 0, displayConfigInfo.SetupNumber.Length);

                        OnDisplayConfigInfoReceived(new DisplayConfigInfoEventArgs(displayConfigInfo));
                    }
                    else
                    {
                        OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                    }
                    break;
                // Requires 8 + 16 + 20 = 44 bytes: the hardware version comes from bytes 0 to 7,
                // the print article number from 8 to 23 and the print serial number from 24 to 43.
                case EAnswers.HardwareInfo:
                    if (args.Packet.Data != null &&
                        args.Packet.Data.Length >= (DisplayHardwareInfo.HardwareVersionLength +
                                                    DisplayHardwareInfo.PrintArticleNumberLength +
                                                    DisplayHardwareInfo.PrintSerialNumberLength))
                    {
                        DisplayHardwareInfo displayHardwareInfo;
                        displayHardwareInfo = new DisplayHardwareInfo();
                        Array.Copy(args.Packet.Data, 0, displayHardwareInfo.HardwareVersion, 0, displayHardwareInfo.HardwareVersion.Length);
                        Array.Copy(args.Packet.Data, displayHardwareInfo.HardwareVersion.Length, displayHardwareInfo.PrintArticleNumber, 0, displayHardwareInfo.PrintArticleNumber.Length);
                        Array.Copy(args.Packet.Data, displayHardwareInfo.HardwareVersion.Length + displayHardwareInfo.PrintArticleNumber.Length, displayHardwareInfo.PrintSerialNumber, 0, displayHardwareInfo.PrintSerialNumber.Length);

                        OnDisplayHardwareInfoReceived(new DisplayHardwareInfoEventArgs(displayHardwareInfo));
                    }
                    else
                    {
                        OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                    }
                    break;
                // Device error codes are passed through unchanged together with LastCommand. So
                // are FrameError and Timeout if a device happens to send those byte values.
                case EAnswers.Wrong:
                case EAnswers.CRCError:
                case EAnswers.CMDError:
                case EAnswers.FrameError:
                case EAnswers.Timeout:
                    OnCommandError(new CommandEventArgs(this.LastCommand, response));
                    break;
                // PacketInfo raises no event at all. The timeout has already been stopped above,
                // so the pending command will neither time out nor be reported.
                case EAnswers.PacketInfo:
                    break;
                // Any answer byte outside the defined set is reported as FrameError for the last
                // command.
                default:
                    OnCommandError(new CommandEventArgs(this.LastCommand, EAnswers.FrameError));
                    break;
            }
        }

        /// <summary>
        /// Retransmits the stored packet byte for byte and does nothing if no command has been sent
        /// yet. On failure, SendError carries the packet's command byte cast back to ECommands; on
        /// success, the timeout restarts. LastCommand is left as it is.
        /// </summary>
        public void SendLastPacket()
        {
            if (_lastPacket != null)
            {
                if (!_prot.SendPacket(_lastPacket))
                {
                    OnSendError(new SendErrorEventArgs((ECommands)_lastPacket.Command));
                }
                else
                {
                    ResetTimeoutTimer();
                }
            }
        }

        # region public Methods (User commands)

        /// <summary>
        /// Only checks a communication to the destination address.
        /// Receive a OK answer on success or an other answer (like CMDMissing) by an error
        /// </summary>
        public void CheckCommunication()
        {
            // This command is addressed to MultiPort rather than to a charger or display. An OK
            // answer surfaces through ResponseReceived, and any error answer through CommandError.
            this.LastCommand = ECommands.CheckCommunication;
            SendPacket(EIDs.MultiPort, EIDs.PC, LastCommand, null);
        }

        /// <summary>
        /// Read out the AES key from the device
        /// </summary>
        public void ReadAes()
        {
            // The key and IV only arrive through AesDataReceived if an OK answer with at least 32
            // bytes comes in while LastCommand is still ReadAes.
            this.LastCommand = ECommands.ReadAes;
            SendPacket(EIDs.MultiPort, EIDs.PC, LastCommand, null);
        }

        /// <summary>
        /// Read out the version of the BELROTIA USB update protocol of the device 
        /// </summary>
        public void ReadUpdateToolVersion()
        {
            this.LastCommand = ECommands.ReadUpdateToolVersion;
            SendPacket(EIDs.MultiPort, EIDs.PC, LastCommand, null);
        }

        #region Charger commands
        /// <summary>
        /// Read a byte from the given address from the charger's RAM
        /// </summary>
        /// <param name="address">RAM address</param>
        public void Charger_ReadRAM(UInt16 address)
        {
            LastCommand = ECommands.ChargerReadRAM;

            byte[] data = new byte[2];
            // The address is sent big-endian, so 0x1234 gives {0x12, 0x34}. The value read back is
            // reported through MemoryDataReceived.
            data[0] = (byte)(address >> 8);
            data[1] = (byte)address;

            SendPacket(EIDs.Charger, EIDs.PC, this.LastCommand, data);
        }

        /// <summary>
        /// Write a byte to the charger's RAM
        /// </summary>
        /// <param name="address">RAM address</param>
        /// <param name="data">value</param>
        public void Charger_WriteRAM(UInt16 address, byte data)
        {
            LastCommand = ECommands.ChargerWriteRAM;

            // The payload is three bytes: address high, address low, then the value. An OK answer
            // is reported through ResponseReceived.
            byte[] packetData = new byte[3];
            packetData[0] = (byte)(address >> 8);
            packetData[1] = (byte)address;
            packetData[2] = data;

            SendPacket(EIDs.Charger, EIDs.PC, this.LastCommand, packetData);
        }

        /// <summary>
        /// Read a byte from the given address from the charger's eeprom
        /// </summary>
        /// <param name="address">eeprom address</param>
        public void Charger_ReadEEPROM(UInt16 address)
        {
            LastCommand = ECommands.ChargerReadEEPROM;

            byte[] data = new byte[2];
            data[0] = (byte)(address >> 8);
            data[1] = (byte)address;

            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
        }

        /// <summary>
        /// Write a value to the charger's eeprom
        /// </summary>
        /// <param name="address">eeprom address</param>
        /// <param name="data">value</param>
        public void Charger_WriteEEPROM(UInt16 address, UInt16 data)
        {
            LastCommand = ECommands.ChargerWriteEEPROM;

            // Both the address and the value are big-endian, so address 0x0010 with value 0xABCD
            // gives {0x00, 0x10, 0xAB, 0xCD}.
            byte[] packetData = new byte[4];
            packetData[0] = (byte)(address >> 8);
            packetData[1] = (byte)address;
            packetData[2] = (byte)(data >> 8);
            packetData[3] = (byte)data;

            // Blocks the calling thread for 10 ms before every EEPROM write packet is sent.
            System.Threading.Thread.Sleep(10);
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, packetData);
        }

        /// <summary>
        /// Read a byte from the given address from the charger's flash memory
        /// </summary>
        /// <param name="address">Flash address</param>
        public void Charger_ReadFlash(UInt16 address)
        {
            LastCommand = ECommands.ChargerReadFlash;

            byte[] data = new byte[2];
            data[0] = (byte)(address >> 8);
            data[1] = (byte)address;

            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
        }

        /// <summary>
        /// Changes the operation mode of the charger.
        /// May following modes:
        /// <br> 0...Running mode</br>
        /// <br> 1...Programming mode</br>
        /// <br> 2...Ready to restart</br>
        /// </summary>
        /// <param name="mode">Mode which should be set.</param>
        public void Charger_ChangeMode(byte mode)
        {
            byte[] data = new byte[1];
            // The mode byte is sent exactly as given, with no range check.
            data[0] = mode;

            LastCommand = ECommands.ChargerChangeMode;
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
        }

        /// <summary>
        /// This command switches on the programming mode for the charger.
        /// </summary>
        public void Charger_EnterProgrammingMode(UInt16 pageSize, UInt16 pageCount, byte prozessor)
        {
            // Unlike the address commands, these fields are little-endian. For example, pageSize
            // 128 (0x0080) and pageCount 256 (0x0100) give {0x80, 0x00, 0x00, 0x01, prozessor}.
            byte[] data = new byte[5];
            data[0] = (byte)(pageSize);
            data[1] = (byte)(pageSize >> 8);
            data[2] = (byte)(pageCount);
            data[3] = (byte)(pageCount >> 8);
            data[4] = prozessor;


            LastCommand = ECommands.ChargerEnterProgrammingMode;
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
        }

        /// <summary>
        /// Clears the whole flash of the charger
        /// </summary>
        public void Charger_EraseDevice()
        {
            this.LastCommand = ECommands.ChargerEraseDevice;
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, null);
        }
        /// <summary>
        /// Sends the three fuse bytes in the order high, low, extended. The result comes back
        /// either as OK through ResponseReceived or as a CommandError.
        /// </summary>
        public void Charger_CheckFusebits(byte highFuse, byte lowFuse, byte extendedFuse)
        {
            this.LastCommand = ECommands.ChargerCheckFusebits;

            byte[] data = new byte[3];
            data[0] = highFuse;
            data[1] = lowFuse;
            data[2] = extendedFuse;

            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
        }

        /// <summary>
        /// Writes a whole page to the internal flash.
        /// </summary>
        /// <param name="pageNumber">page number of the flash.</param>
        /// <param name="page">Filled page buffer.</param>
        /// <param name="pageSize">Total size of entries in the given page buffer.</param>
        public void Charger_WriteFlashPage(UInt16 pageNumber, byte[] page, UInt16 pageSize)
        {
            // Packet layout: a 2-byte little-endian page number, then pageSize bytes of page data,
            // then a 2-byte CRC computed over exactly those page bytes.
            UInt16 crc = 0;

            // If page is null or shorter than pageSize, the method returns without sending or
            // raising any event, and LastCommand is left unchanged. When page is longer, only its
            // first pageSize bytes are used.
            if (page != null && page.Length >= pageSize)
            {
                try
                {
                    crc = _prot.CalcCrc_16(page, pageSize);
                }
                catch (Exception)
                {
                    // If the CRC calculation throws, the call also ends silently: nothing is sent
                    // and no event is raised.
                    return;
                }

                // For example, pageSize 128 gives a 132-byte payload: bytes 0 and 1 hold the page
                // number, 2 to 129 the page data, and 130 and 131 the CRC.
                byte[] data = new byte[4 + pageSize];
                data[0] = (byte)(pageNumber);
                data[1] = (byte)(pageNumber >> 8);

                Array.Copy(page, 0, data, 2, pageSize);

                // The charger variant stores the CRC little-endian: a CRC of 0xABCD with pageSize
                // 128 gives data[130] = 0xCD and data[131] = 0xAB.
                data[data.Length - 1] = (byte)(crc >> 8);
                data[data.Length - 2] = (byte)(crc);

                LastCommand = ECommands.ChargerWriteFlashPage;
                SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
            }
        }

        /// <summary>
        /// Changes the lockbits for the internal memory
        /// </summary>
        /// <param name="lockbits">lockbits</param>
        public void Charger_SetLockbits(byte lockbits)
        {
            byte[] data = new byte[1];
            // A single raw byte. Reading it back with Charger_ReadLockbits yields a
            // MemoryDataReceived built from bytes 2 and 3 of the reply.
            data[0] = lockbits;

            LastCommand = ECommands.ChargerSetLockbits;
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, data);
        }

        /// <summary>
        /// Read out the lockbits from the charger device.
        /// Receive a MemoryData answer on success.
        /// </summary>
        public void Charger_ReadLockbits()
        {
            LastCommand = ECommands.ChargerReadLockbits;
            // The result arrives through the memory-read case above, so it needs an OK reply with
            // at least 4 bytes.
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, null);
        }

        /// <summary>
        /// This command switches off the programming mode of the charger.
        /// </summary>
        public void Charger_LeaveProgrammingMode()
        {
            this.LastCommand = ECommands.ChargerLeaveProgrammingMode;
            SendPacket(EIDs.Charger, EIDs.PC, LastCommand, null);
        } 
        #endregion

        #region Display commands
        /// <summary>
        /// Starts the update process for the display. This means the display will go through some steps.
        /// At first it will change its mode into hexfile/aes parsing. After that it will go into the
        /// address and length reception mode. Then in the communication stops and the display process
        /// the recieved data. After a successful process, it will restart in normal running mode.
        /// </summary>
        public void Display_StartUpdate()
        {
            this.LastCommand = ECommands.Update;
            // Addressed to EIDs.Display. Since Update has no case under OK, a successful reply is
            // reported only through ResponseReceived.
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Read out the config infos from the display device
        /// Receive a ConfigInfo answer on success.
        /// </summary>
        public void Display_GetConfigInfo()
        {
            this.LastCommand = ECommands.DisplayGetConfigInfo;
            // The reply is handled by the ConfigInfo branch, which parses on the answer code
            // whatever LastCommand holds.
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Read out the software infos from the display device
        /// Receive a SoftwareInfo answer on success.
        /// </summary>
        public void Display_GetSoftwareInfo()
        {
            this.LastCommand = ECommands.DisplayGetSoftwareInfo;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Starts the communication to the device. Until this command was called, no commands 
        /// will be accepted in the bootloader.
        /// </summary>
        public void Display_StartCommunication()
        {
            this.LastCommand = ECommands.StartCommunication;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Stops the communication to the device. From this command on, no commands 
        /// will be accepted in the bootloader.
        /// </summary>
        public void Display_StopCommunication()
        {
            this.LastCommand = ECommands.StopCommunication;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Read out the hardware infos from the hardware device
        /// Receive a HardwareInfo answer on success.
        /// </summary>
        public void Display_GetHardwareInfo()
        {
            this.LastCommand = ECommands.DisplayGetHardwareInfo;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Enters the bootloader programming mode.
        /// </summary>
        public void Display_EnterProgrammingMode()
        {
            this.LastCommand = ECommands.DisplayEnterProgrammingMode;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Writes a whole page to the internal flash.
        /// </summary>
        /// <param name="pageNumber">page number of the flash.</param>
        /// <param name="page">Filled page buffer.</param>
        /// <param name="pageSize">Total size of entries in the given page buffer.</param>
        public void Display_WriteFlashPage(UInt16 pageNumber, byte[] page, UInt16 pageSize)
        {
            // Same payload layout as Charger_WriteFlashPage except for the byte order of the
            // trailing CRC.
            UInt16 crc = 0;

            if (page != null && page.Length >= pageSize)
            {
                try
                {
                    crc = _prot.CalcCrc_16(page, pageSize);
                }
                catch (Exception)
                {
                    return;
                }

                byte[] data = new byte[4 + pageSize];
                data[0] = (byte)(pageNumber);
                data[1] = (byte)(pageNumber >> 8);

                Array.Copy(page, 0, data, 2, pageSize);
                
                // The display variant stores the CRC big-endian: a CRC of 0xABCD with pageSize 128
                // gives data[130] = 0xAB and data[131] = 0xCD.
                data[data.Length - 2] = (byte)(crc >> 8);
                data[data.Length - 1] = (byte)(crc);

                LastCommand = ECommands.DisplayWriteFlashPage;
                SendPacket(EIDs.Display, EIDs.PC, LastCommand, data);
            }
        }

        /// <summary>
        /// Enters the bootloader normal mode. There will be no writing to flash
        /// possible, but the console communication is still allowed.
        /// </summary>
        public void Display_EnterNormalBootloaderMode()
        {
            this.LastCommand = ECommands.DisplayEnterNormalBootloaderMode;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }

        /// <summary>
        /// Start the normal application mode.
        /// </summary>
        public void Display_ExitBootloader()
        {
            this.LastCommand = ECommands.DisplayExitBootloader;
            this.SendPacket(EIDs.Display, EIDs.PC, this.LastCommand, null);
        }
        #endregion

        # endregion

        #region private Methods
        /// <summary>
        /// Every call site in this class passes EIDs.PC as the transmitter. On failure, it raises
        /// SendError and leaves the timer as it is; on success, it restarts the timeout.
        /// </summary>
        private void SendPacket(EIDs receiver, EIDs transmitter, ECommands command, byte[] data)
        {
            // The packet is stored before sending so that SendLastPacket can retry even a send
            // that failed.
            this._lastPacket = new Protocol.Packet((byte)receiver, (byte)transmitter, (byte)command, data);
            if (!_prot.SendPacket(_lastPacket))
            {
                OnSendError(new SendErrorEventArgs(command));
            }
            else
            {
                ResetTimeoutTimer();
            }
        }

        /// <summary>
        /// Calling Stop and then Start gives a full TimeoutValue from now, even if a previous
        /// countdown was still running.
        /// </summary>
        private void ResetTimeoutTimer()
        {
            _timeoutTimer.Stop();
            _timeoutTimer.Start();
        }
        #endregion

        /// <summary>
        /// Public enumeration with all answer definitions
        /// </summary>
        public enum EAnswers : byte
        {
            /// <summary>
            /// Command was successful
            /// </summary>
            OK = 0x00,
            /// <summary>
            /// Wrong number of data bytes were send.
            /// </summary>
            Wrong = 0x01,
            /// <summary>
            /// CRC failed
            /// </summary>
            CRCError = 0x02,
            /// <summary>
            /// CMD is missing
            /// </summary>
            CMDError = 0x03,
            /// <summary>
            /// Software information package
            /// </summary>
            SofwareInfo = 0x04,
            /// <summary>
            /// Device configuration information package
            /// </summary>
            ConfigInfo = 0x05,
            /// <summary>
            /// Packet information package
            /// </summary>
            PacketInfo = 0x06,
            /// <summary>
            /// The answer contains a hardware information package
            /// </summary>
            HardwareInfo = 0x07,
            /// <summary>
            /// This is not a defined answer. It's just used by this class to report a frame error.
            /// </summary>
            FrameError = 0xFE,
            /// <summary>
            /// This is not a defined answer. It's just used by this class to report a timeout.
            /// </summary>
            Timeout = 0xFF
        };

        /// <summary>
        /// Public enumeration with all command definitions
        /// </summary>
        public enum ECommands : byte
        {
            /// <summary>
            /// Each value is sent as the packet's command byte. Some values coincide with EAnswers
            /// codes (Update and OK are both 0x00), but the two enums apply to opposite directions
            /// of traffic.
            /// </summary>
            DisplayGetConfigInfo = 0xF0,
            DisplayGetBootloaderSoftwareInfo = 0xF1,
            DisplayExitBootloader = 0xF2,
            DisplayEnterProgrammingMode = 0xF3,
            DisplayGetHardwareInfo = 0xF4,
            DisplayEnterNormalBootloaderMode = 0xF8,
            DisplayWriteFlashPage = 0xF9,

            DisplayGetSoftwareInfo = 0x03, //GetSoftwareInfo
            Update = 0x00, //StartUpdate
            StopCommunication = 0x01,
            StartCommunication = 0x02,
            CheckCommunication = 0x05,
            ReadAes = 0x06,
            ReadUpdateToolVersion = 0x07,

            /// <summary>
            /// Charger commands use the 0x50 to 0x60 range and are all addressed to EIDs.Charger.
            /// </summary>
            ChargerReadRAM = 0x50,
            ChargerWriteRAM = 0x51,
            ChargerReadEEPROM = 0x52,
            ChargerWriteEEPROM = 0x53,
            ChargerReadFlash = 0x54,
            ChargerChangeMode = 0x55,
            ChargerEnterProgrammingMode = 0x5A,
            ChargerEraseDevice = 0x5B,
            ChargerCheckFusebits = 0x5C,
            ChargerWriteFlashPage = 0x5D,
            ChargerSetLockbits = 0x5E,
            ChargerLeaveProgrammingMode = 0x5F,
            ChargerReadLockbits = 0x60
        };

        /// <summary>
        /// Public enumeration with all receiver/transmitter IDs
        /// </summary>
        public enum EIDs : byte
        {
            /// <summary>
            /// All devices
            /// </summary>
            AllDevices = 0x01,
            /// <summary>
            /// Device is a charger
            /// </summary>
            Charger = 0x02,
            /// <summary>
            /// Device is a display
            /// </summary>
            Display = 0x03,
            /// <summary>
            /// Device is a FTS
            /// </summary>
            FTS = 0x04,
            /// <summary>
            /// Device is an IO port
            /// </summary>
            IOPort = 0x05,
            /// <summary>
            /// This is a multiport
            /// </summary>
            MultiPort = 0x06,
            /// <summary>
            /// This is the PC device
            /// </summary>
            PC = 0x07
        };

        /// <summary>
        /// Carries only a command. It is used by SendError for a failed send and by TimeoutOccured
        /// when no reply arrived in time.
        /// </summary>
        public class SendErrorEventArgs : EventArgs
        {
            public ECommands Command
            {
                get;
                private set;
            }

            public SendErrorEventArgs(ECommands command)
            {
                Command = command;
            }
        }

        /// <summary>
        /// Shared by ResponseReceived, where Answer is OK, and CommandError, where Answer is the
        /// device's error code or FrameError for a malformed or unknown reply.
        /// </summary>
        public class CommandEventArgs : EventArgs
        {
            public ECommands Command
            {
                get;
                private set;
            }

            public EAnswers Answer
            {
                get;
                private set;
            }

            public CommandEventArgs(ECommands command, EAnswers answer)
            {
                Command = command;
                Answer = answer;
            }
        }

        /// <summary>
        /// Filled from the first three payload bytes of an OK reply to ReadUpdateToolVersion.
        /// </summary>
        public class UpdateToolVersionEventArgs : EventArgs
        {
            public byte Major
            {
                get;
                private set;
            }

            public byte Minor
            {
                get;
                private set;
            }

            public byte Build
            {
                get;
                private set;
            }

            public UpdateToolVersionEventArgs(byte major, byte minor, byte build)
            {
                Major = major;
                Minor = minor;
                Build = build;
            }
        }

        public class MemoryDataEventArgs : EventArgs
        {
            public ECommands Command
            {
                get;
                private set;
            }

            /// <summary>
            /// Because this is signed 16-bit, raw values of 0x8000 and above appear negative;
            /// casting to ushort gives back the unsigned bit pattern.
            /// </summary>
            public short Data
            {
                get;
                private set;
            }

            public MemoryDataEventArgs(ECommands command, short data)
            {
                Command = command;
                Data = data;
            }
        }

        /// <summary>
        /// This constructor and the other info event-args constructors reject null, so handlers can
        /// rely on a non-null payload object.
        /// </summary>
        public class DisplayHardwareInfoEventArgs : EventArgs
        {
            public DisplayHardwareInfo DisplayHardwareInfo
            {
                get;
                private set;
            }

            public DisplayHardwareInfoEventArgs(DisplayHardwareInfo displayHardwareInfo)
            {
                if (displayHardwareInfo == null)
                {
                    throw new ArgumentNullException();
                }

                this.DisplayHardwareInfo = displayHardwareInfo;
            }
        }

        public class DisplayHardwareInfo
        {
            /// <summary>
            /// 44 bytes, equal to the sum of the three part lengths; the parser checks against that
            /// sum of part constants.
            /// </summary>
            public const int Length = 8 + 16 + 20;

            public const int HardwareVersionLength = 8;
            public const int PrintArticleNumberLength = 16;
            public const int PrintSerialNumberLength = 20;

            public byte[] HardwareVersion
            {
                get;
                set;
            }

            public byte[] PrintArticleNumber
            {
                get;
                set;
            }

            public byte[] PrintSerialNumber
            {
                get;
                set;
            }

            /// <summary>
            /// Each array is allocated at its constant length, and the parser relies on those
            /// lengths as copy counts and offsets.
            /// </summary>
            public DisplayHardwareInfo()
            {
                this.HardwareVersion = new byte[DisplayHardwareInfo.HardwareVersionLength];
                this.PrintArticleNumber = new byte[DisplayHardwareInfo.PrintArticleNumberLength];
                this.PrintSerialNumber = new byte[DisplayHardwareInfo.PrintSerialNumberLength];
            }
        }

        public class DisplaySoftwareInfoEventArgs : EventArgs
        {
            public DisplaySoftwareInfo DisplaySoftwareInfo
            {
                get;
                private set;
            }

            public DisplaySoftwareInfoEventArgs(DisplaySoftwareInfo displaySoftwareInfo)
            {
                if (displaySoftwareInfo == null)
                {
                    throw new ArgumentNullException();
                }

                this.DisplaySoftwareInfo = displaySoftwareInfo;
            }
        }

        public class DisplaySoftwareInfo
        {
            /// <summary>
            /// 24 bytes: 2 for the compiler version, 11 for the date, 8 for the time and 3 for
            /// major, minor and build, matching the minimum the parser checks.
            /// </summary>
            public const int Length = 2 + 11 + 8 + 3;


            public const int CompilationDateLength = 11;
            public const int CompilationTimeLength = 8;

            public Int16 CompilerVersion
            {
                get;
                set;
            }

            public byte[] CompilationDate
            {
                get;
                set;
            }

            public byte[] CompilationTime
            {
                get;
                set;
            }

            public byte Major
            {
                get;
                set;
            }

            public byte Minor
            {
                get;
                set;
            }

            public byte Build
            {
                get;
                set;
            }

            /// <summary>
            /// Only the two arrays are allocated. CompilerVersion, Major, Minor and Build start at
            /// zero until the parser sets them.
            /// </summary>
            public DisplaySoftwareInfo()
            {
                this.CompilationDate = new byte[CompilationDateLength];
                this.CompilationTime = new byte[CompilationTimeLength];
            }
        }

        public class DisplayConfigInfoEventArgs : EventArgs
        {
            public DisplayConfigInfo DisplayConfigInfo
            {
                get;
                private set;
            }

            public DisplayConfigInfoEventArgs(DisplayConfigInfo displayConfigInfo)
            {
                if (displayConfigInfo == null)
                {
                    throw new ArgumentNullException();
                }

                this.DisplayConfigInfo = displayConfigInfo;
            }
        }

        public class DisplayConfigInfo
        {
            /// <summary>
            /// 52 bytes, equal to the sum of the three part lengths checked by the ConfigInfo
            /// branch.
            /// </summary>
            public const int Length = 16 + 20 + 16;


            public const int ArticleNumberLength = 16;
            public const int DeviceSerialNumberLength = 20;
            public const int SetupNumberLength = 16;

            public byte[] ArticleNumber
            {
                get;
                set;
            }

            public byte[] DeviceSerialNumber
            {
                get;
                set;
            }

            public byte[] SetupNumber
            {
                get;
                set;
            }

            /// <summary>
            /// The arrays are sized so the parser's Array.Copy calls fill each one exactly from
            /// consecutive regions of the payload.
            /// </summary>
            public DisplayConfigInfo()
            {
                this.ArticleNumber = new byte[ArticleNumberLength];
                this.DeviceSerialNumber = new byte[DeviceSerialNumberLength];
                this.SetupNumber = new byte[SetupNumberLength];
            }
        }

        public class AesDataEventArgs : EventArgs
        {
            public byte[] Key
            {
                get;
                private set;
            }
            public byte[] Iv
            {
                get;
                private set;
            }

            /// <summary>
            /// Both arrays are required to be non-null, but their lengths are not checked. The
            /// arrays given are stored as they are, not copied.
            /// </summary>
            public AesDataEventArgs(byte[] key, byte[] iv)
            {
                if (key == null || iv == null)
                {
                    throw new ArgumentNullException();
                }

                this.Key = key;
                this.Iv = iv;
            }
        }

        #region Delegates
        /// <summary>
        /// SendErrorEventHandler serves both SendError and TimeoutOccured, and CommandEventArgs is
        /// shared by CommandError and ResponseReceived.
        /// </summary>
        public delegate void CommandErrorEventHandler(object sender, CommandEventArgs args);

        public delegate void UpdateToolVersionReceivedEventHandler(object sender, UpdateToolVersionEventArgs args);

        public delegate void MemoryDataReceivedEventHandler(object sender, MemoryDataEventArgs args);

        public delegate void SendErrorEventHandler(object sender, SendErrorEventArgs args);

        public delegate void ResponseReceivedEventHandler(object sender, CommandEventArgs args);

        public delegate void DisplayHardwareInfoEventHandler(object sender, DisplayHardwareInfoEventArgs args);

        public delegate void DisplaySoftwareInfoEventHandler(object sender, DisplaySoftwareInfoEventArgs args);

        public delegate void DisplayConfigInfoEventHandler(object sender, DisplayConfigInfoEventArgs args);

        public delegate void AesDataEventHandler(object sender, AesDataEventArgs args);
        #endregion
    }
}

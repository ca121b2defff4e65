/*
 * Drives firmware updates of a charger and an optional display by turning the replies of a command
 * layer into steps of state machines that run on worker threads. A 500 ms timer first asks the
 * dongle for its version and AES key, then polls the link once a firmware file is loaded; a poll
 * reply starts CheckDevice, which reads the device's identity and versions and decides whether an
 * update is offered. StartUpdate then runs Charger_DoUpdate, Display_DoUpdate or both in turn.
 * Commands event handlers fill shared fields such as _readBuffer and the error flags, then set
 * WakeUpEvent so the waiting loop sends its next command, while ExitThreadEvent ends a loop. The
 * timer is stopped when a worker starts and restarted when it ends, so polling and a state machine
 * do not send commands at the same time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media;

namespace ZENVIRO
{
    /// <summary>
    /// All state lives in instance fields shared by the timer thread, the Commands event handlers
    /// and the worker thread. Each handler stores its flag or buffer contents before it sets
    /// WakeUpEvent, so the worker reads them only after it wakes.
    /// </summary>
    class Updater
    {
        #region members

        #region const

        /// <summary>
        /// Interval of _connectionTimer in milliseconds. Each tick sends at most one request,
        /// because _checkCommunication blocks further ones until a reply, an error or a timeout
        /// clears it.
        /// </summary>
        public const int ConnectionProofTime = 500;

        /// <summary>
        /// Resends that ResendCommand allows per command before it flags _resendError. The
        /// post-decrement test in ResendCommand lets 40 resends through and fails on the 41st call.
        /// </summary>
        public const int ResendValue = 40;

        /// <summary>
        /// Resend budget used while CheckDevice runs. ResendCommand also sleeps this many
        /// milliseconds before each resend, so using up all 50 resends spends at least 2.5 s
        /// sleeping.
        /// </summary>
        public const int ResendValueDuringDeviceCheck = 50;

        /// <summary>
        /// Timeouts tolerated during a check or update. With 2, the first two timeouts resend the
        /// command and the third ends the operation.
        /// </summary>
        public const int ResendValueTimeout = 2;

        /// <summary>
        /// Size of _readBuffer. One ReadMemory call fills it two bytes per reply, so the largest
        /// read, a 256-byte AT90Can32 flash page, uses half of it.
        /// </summary>
        public const int ReadBufferSize = 512;

        /// <summary>
        /// Hardware article number that selects the AT90Can32 address layout in CheckDevice; every
        /// other valid number selects ATmega16. It is compared after the number has been cut to 9
        /// characters.
        /// </summary>
        private const string _twinHardwareArticleNumber = "4,071,055";

        /// <summary>
        /// Mask tested on the first byte read from a main status register. A set bit aborts the
        /// update and asks the user to disconnect the battery.
        /// </summary>
        private const byte ChargerBatteryIsDetectedBit = 0x01;

        /// <summary>
        /// Mode value sent with Charger_ChangeMode as the last step of both update state machines.
        /// </summary>
        private const byte ChargerStateIdle = 0x01;

        private const byte ChargerStateService = 0x04;

        private const byte LockByteIfFlashIsEmpty = 0xFF;

        #endregion const

        #region register

        /// <summary>
        /// Target of every ReadMemory call. MemoryDataReceived writes the low byte and then the
        /// high byte of each 16-bit reply, starting at index 0, and the state machines read the
        /// result from index 0 once they are woken.
        /// </summary>
        private byte[] _readBuffer;

        /// <summary>
        /// Next free index in _readBuffer; ReadMemory resets it to 0 for each new read.
        /// </summary>
        private int _readBufferIndex;

        /// <summary>
        /// Address of the next word to request; it advances by 2 with each reply.
        /// </summary>
        private ushort _readAddress;

        /// <summary>
        /// Exclusive end address of the current read: the start plus the length, wrapping in ushort
        /// arithmetic.
        /// </summary>
        private ushort _readAddressEnd;

        /// <summary>
        /// Resends left for the current command. ResetResendCounter refills it from
        /// _actualResendValue after each successful reply.
        /// </summary>
        private int _resendCounter;

        /// <summary>
        /// Timeouts still tolerated before the operation fails; ResetResendCounter refills it from
        /// ResendValueTimeout.
        /// </summary>
        private int _resendCounterTimeout;

        /// <summary>
        /// Budget that ResetResendCounter copies: ResendValue normally,
        /// ResendValueDuringDeviceCheck while CheckDevice runs.
        /// </summary>
        private int _actualResendValue;

        #endregion register

        #region private

        /// <summary>
        /// Window presenter. Its events start the flow, and its properties and message boxes are
        /// the only output of this class.
        /// </summary>
        private readonly MainWindowPresenter _presenter;

        /// <summary>
        /// Serial command layer. Its events are the only way replies reach the state machines, and
        /// its LastCommand decides whether a failed command is resent.
        /// </summary>
        private Commands _commands;

        /// <summary>
        /// Wait handles shared by every worker loop: WakeUpEvent moves a loop one step on, and
        /// ExitThreadEvent ends it. Each worker resets both before its first command, so a signal
        /// left over from an earlier run cannot skip a step.
        /// </summary>
        private SyncEvents _updateSyncEvents;

        /// <summary>
        /// Current worker thread. Each new CheckDevice, charger or display run replaces it.
        /// </summary>
        private Thread _updateThread;

        /// <summary>
        /// Address set that SetDeviceAdresses fills after the hardware number is read. The update
        /// threads later overwrite its flash page size and page count with values from the update
        /// file.
        /// </summary>
        private DeviceAdresses _deviceAdresses;

        /// <summary>
        /// Loaded firmware file. It can only be checked once the AES key and IV have arrived from
        /// the dongle.
        /// </summary>
        private UpdateFile _updateFile;

        /// <summary>
        /// Last selected path, kept so that AesDataReceived can repeat the selection once the key
        /// is known.
        /// </summary>
        private string _updateFilename;

        /// <summary>
        /// Table entry for the detected device, set from GetDeviceData. It starts as an empty entry
        /// and becomes null when the file has no entry for the device.
        /// </summary>
        private UpdateFile.TableEntry _updateFileData;

        /// <summary>
        /// Polling timer. Its Elapsed handler is switched from the init handler to the polling
        /// handler once the dongle version, the key and the file are all ready.
        /// </summary>
        private System.Timers.Timer _connectionTimer;

        /// <summary>
        /// Set by ResendCommand when the resend budget is used up; the worker loops test and clear
        /// it before their switch.
        /// </summary>
        private bool _resendError;

        /// <summary>
        /// Set when a command is answered with CMDError; the worker then decides whether to resend
        /// or to move on.
        /// </summary>
        private bool _commandError;

        /// <summary>
        /// Set when a memory read would overflow _readBuffer or gets a reply for an unexpected
        /// command.
        /// </summary>
        private bool _readError;

        /// <summary>
        /// Set when sending to the dongle fails. While it is set, the init tick does not overwrite
        /// "Please connect USB-dongle" with the wait text.
        /// </summary>
        private bool _sendError;

        /// <summary>
        /// True once CheckDevice has finished; while it is true, poll replies do not start another
        /// check. It is also set after an unknown device, so that device is not checked again until
        /// SetNoDeviceDetected clears the flag.
        /// </summary>
        private bool _deviceDetected;

        private bool _update;

        /// <summary>
        /// Setting this switches the window between the idle state and the programming state. It is
        /// set true just before an update thread starts, and the worker that finishes the run sets
        /// it false again.
        /// </summary>
        private bool Update
        {
            get { return _update; }
            set
            {
                _update = value;
                // Leaving update mode re-enables file selection; the refresh button is handled by
                // CheckDevice, which enables it at its end.
                if (!_update)
                {
                    _presenter.OpenFileEnabled = true;
                    _presenter.UpdateVisability = Visibility.Hidden;
                }
                else
                {
                    _presenter.OpenFileEnabled = false;
                    _presenter.RefreshButtonEnabled = false;
                    _presenter.ProgressBarColour = Brushes.ForestGreen;
                    _presenter.UpdateVisability = Visibility.Visible;
                    _presenter.StatusText = "Programming...";
                }
                _presenter.Update = _update;
            }
        }

        /// <summary>
        /// True while a CheckDevice thread runs. It changes how timeouts and send errors are
        /// handled and makes the polling handler stop the timer.
        /// </summary>
        private bool _checkDevice;

        /// <summary>
        /// Outcome of the current update. It is set true at the start of a run and cleared by
        /// UpdateError or by a stop request; after the loop it decides whether the success messages
        /// are shown.
        /// </summary>
        private bool _updateSuccessfull;

        /// <summary>
        /// Assumed true at the start of CheckDevice and cleared when the display does not answer
        /// the first command.
        /// </summary>
        private bool _displayDetected;

        /// <summary>
        /// True once the selected file has passed CheckUpdateFile and ReadUpdateTable; polling
        /// happens only while it is set.
        /// </summary>
        private bool _updateFileSet;

        /// <summary>
        /// True when the last flash page fails its checksum, or when the charger does not answer
        /// reads outside programming mode. Device data is then read from the EEPROM copy, and an
        /// update restores the settings page from there.
        /// </summary>
        private bool _flashIsEmpty;

        /// <summary>
        /// True once the dongle has delivered the AES key and IV.
        /// </summary>
        private bool _keySet;

        /// <summary>
        /// True once the dongle has reported its version; the init timer asks for the key only
        /// after this.
        /// </summary>
        private bool _updateToolVersionRead;

        /// <summary>
        /// Set after a successful update and cleared by errors or a lost connection.
        /// EnableUpdateIfValidAndNeccessary uses it to offer a display update right after a charger
        /// update.
        /// </summary>
        private bool _deviceUpdated;

        /// <summary>
        /// Copy of the window's version-control option. When it is false, IsFirmwareVersionGreater
        /// reports every file version as newer.
        /// </summary>
        private bool _checkVersionEnabled;

        /// <summary>
        /// True while a poll or dongle request is waiting for its answer. Reply, error and timeout
        /// handlers clear it, and the timer handlers send nothing while it is set.
        /// </summary>
        private bool _checkCommunication;

        /// <summary>
        /// Hardware article number read from EEPROM and cut to 9 characters; it picks the processor
        /// layout.
        /// </summary>
        private string _hardwareArticleNumber;

        private string _serialNumberCharger;

        private string _serialNumberDisplay;

        private string _setupArticleNumberCharger;

        private string _setupArticleNumberDisplay;

        private string _deviceArticleNumberCharger;

        private string _hwVersion;

        private string _deviceArticleNumberDisplay;

        /// <summary>
        /// Block customer and name bytes read from the charger. They are used to derive a setup
        /// number when none is stored, and they are written back to EEPROM before the flash is
        /// erased.
        /// </summary>
        private byte _blockCustomer;

        private byte _blockName;

        #region SoftwareVersions
        #region dongle Software Version
        /// <summary>
        /// Minimum dongle version. An older dongle stops the init sequence with a message to
        /// contact support.
        /// </summary>
        private SoftwareVersion _versionUpdateDongleSupported;

        /// <summary>
        /// Version reported by the dongle, compared with the supported version through
        /// SoftwareVersion's &lt; operator.
        /// </summary>
        private SoftwareVersion _versionUpdateDongle;
        #endregion dongle Software Version

        #region updateFile Software Version
        /// <summary>
        /// Charger version as major.minor.build text, or "unprogrammed" when the flash is empty; it
        /// is passed to IsFirmwareVersionGreater.
        /// </summary>
        private string _firmwareVersionCharger;

        /// <summary>
        /// Display version text. CheckDevice presets it to "0.0.0", so a display that reports no
        /// version counts as older than any file version above 0.0.0.
        /// </summary>
        private string _firmwareVersionDisplay;

        /// <summary>
        /// Raw version bytes read from the device. They are written back to EEPROM with the saved
        /// settings before the flash is erased.
        /// </summary>
        private byte _firmwareVersionChargerMajor;

        private byte _firmwareVersionChargerMinor;

        private byte _firmwareVersionChargerBuild;

        #endregion updateFile Software Version
        #endregion SoftwareVersions

        #endregion private

        #endregion members
        #region constructor

        /// <summary>
        /// Wires up the presenter and command events, puts the window into its idle state and
        /// starts the init timer. Nothing is sent before the first tick, which begins the dongle
        /// handshake.
        /// </summary>
        public Updater(MainWindowPresenter presenter)
        {
            // Versionsnummer für die unterstützte Dongle Software
            _versionUpdateDongleSupported = new SoftwareVersion(1,0,0);

            _presenter = presenter;
            _presenter.StartUpdate += _presenter_StartUpdate;
            _presenter.StopUpdate += _presenter_StopUpdate;
            _presenter.FilenameChanged += _presenter_FilenameChanged;
            _presenter.VersionControlChanged += _presenter_VersionControlChanged;

            _presenter.DeviceVisability = Visibility.Visible;
            _presenter.StatusVisability = Visibility.Visible;
            _presenter.Update = false;
            _presenter.CanUpdate = false;
            _presenter.OpenFileEnabled = true;
            _presenter.RefreshButtonEnabled = false;

            _commands = new Commands();
            _commands.MemoryDataReceived += _commands_MemoryDataReceived;
            _commands.ResponseReceived += _commands_ResponseReceived;
            _commands.SendError += _commands_SendError;
            _commands.CommandError += _commands_CommandError;
            _commands.DisplaySoftwareInfoReceived += _commands_DisplaySoftwareInfoReceived;
            _commands.DisplayConfigInfoReceived += _commands_DisplayConfigInfoReceived;
            _commands.AesDataReceived += _commands_AesDataReceived;
            _commands.TimeoutOccured += _commands_TimeoutOccured;
            _commands.UpdateToolVersionReceived += _commands_UpdateToolVersionReceived;

            _updateSyncEvents = new SyncEvents();

            _updateFile = new UpdateFile();

            _deviceAdresses = new DeviceAdresses();

            _readBuffer = new byte[ReadBufferSize];

            _updateFileData = new UpdateFile.TableEntry();

            _resendError = false;
            _readError = false;
            _commandError = false;
            _deviceDetected = false;
            _checkDevice = false;
            Update = false;
            _updateFileSet = false;
            _keySet = false;
            _checkCommunication = false;
            _updateToolVersionRead = false;
            _checkVersionEnabled = true;

            // The normal resend budget must be set before ResetResendCounter copies it.
            _actualResendValue = ResendValue;
            ResetResendCounter();

            // With AutoReset, Elapsed fires every 500 ms on a thread-pool thread; the handlers use
            // _checkCommunication to keep requests from piling up.
            _connectionTimer = new System.Timers.Timer(ConnectionProofTime);
            _connectionTimer.Elapsed += _connectionTimerInit_Elapsed;
            _connectionTimer.AutoReset = true;
            _connectionTimer.Start();
        }

        /// <summary>
        /// When the object is collected, signals any running worker loop to exit and waits for that
        /// thread to end.
        /// </summary>
        ~Updater()
        {
            _updateSyncEvents.ExitThreadEvent.Set();
            if (_updateThread != null)
                if (_updateThread.IsAlive)
                    _updateThread.Join();
        }

        #endregion constructor
        #region eventhandling

        /// <summary>
        /// Clearing the success flag before signalling exit makes the worker's tail skip the
        /// success messages and just reset the window.
        /// </summary>
        private void _presenter_StopUpdate(object sender, EventArgs e)
        {
            _updateSuccessfull = false;
            _updateSyncEvents.ExitThreadEvent.Set();
        }

        /// <summary>
        /// Charger work comes first. When the flash is empty or the file has a newer charger
        /// version, the charger thread runs and later chains the display update itself. Only when
        /// the charger is current can a newer display version start the display thread on its own.
        /// Otherwise Display_ExitBootloader is sent and the user is told the firmware is up to
        /// date.
        /// </summary>
        private void _presenter_StartUpdate(object sender, EventArgs e)
        {
            _presenter.CanUpdate = false;
            // The progress maximum is computed before either thread starts, and it covers the
            // charger and display work together.
            SetProgressBarValue();

            if (_flashIsEmpty || IsFirmwareVersionGreater(_updateFileData.ChargerData.FirmwareVersion, _firmwareVersionCharger))
            {
                _connectionTimer.Stop();
                Update = true;
                _updateThread = new Thread(Charger_DoUpdate);
                _updateThread.Priority = ThreadPriority.Highest;
                _updateThread.IsBackground = true;
                _updateThread.Start();
                return;
            }

            if (_displayDetected)
            {
                if (IsFirmwareVersionGreater(_updateFileData.DisplayData.FirmwareVersion, _firmwareVersionDisplay))
                {
                    _connectionTimer.Stop();
                    Update = true;
                    _updateThread = new Thread(Display_DoUpdate);
                    _updateThread.Priority = ThreadPriority.Highest;
                    _updateThread.IsBackground = true;
                    _updateThread.Start();
                    return;
                }
                _commands.Display_ExitBootloader();
            }

            _presenter.ShowMessageBox("Firmware is up to date", false);
        }

        /// <summary>
        /// Any new selection drops the loaded file and the detected device, and the timer is paused
        /// while the file is checked. Without the AES key the path is only stored; AesDataReceived
        /// calls this method again once the key arrives.
        /// </summary>
        private void _presenter_FilenameChanged(object sender, FilenameChangedEventArgs args)
        {
            _connectionTimer.Stop();
            _updateFilename = args.Filename;
            _updateFileSet = false;
            SetNoDeviceDetected();

            if (_keySet == false)
            {
                _connectionTimer.Start();
                return;
            }

            _updateFile.Filename = args.Filename;

            // Three outcomes: null means an obsolete file, false an invalid one, and true a file
            // whose table must still be read.
            bool? fileValidity = _updateFile.CheckUpdateFile();

            if (!fileValidity.HasValue)
                _presenter.ShowMessageBox("Firmware file obsolete." + Environment.NewLine + "Please, download a new file from www.firmware-vendor.example.", true);
            else if (!fileValidity.Value)
                _presenter.ShowMessageBox("The selected file isn't a valid firmware file", true);
            else if (!_updateFile.ReadUpdateTable())
                _presenter.ShowMessageBox("The selected file isn't a valid firmware file", true);
            else
            {
                _updateFileSet = true;
                // Clearing the flag lets the next tick send its request at once.
                _checkCommunication = false;
                _presenter.AddDetailsText(string.Format("Firmware file with version {0} successfully loaded", _updateFile.UpdateFileVersion));
            }
            _connectionTimer.Start();
        }

        /// <summary>
        /// Changing the option drops the detected device, so the next poll reply runs CheckDevice
        /// again and CanUpdate is decided under the new setting. During an update only the flag
        /// changes.
        /// </summary>
        private void _presenter_VersionControlChanged(object sender, VersionControlChangedEventArgs args)
        {
            _checkVersionEnabled = args.Status;
            if (Update)
                return;
            SetNoDeviceDetected();
        }

        /// <summary>
        /// Dongle version reply. Clearing _checkCommunication lets the next init tick ask for the
        /// AES key.
        /// </summary>
        private void _commands_UpdateToolVersionReceived(object sender, Commands.UpdateToolVersionEventArgs args)
        {
            _checkCommunication = false;
            _sendError = false;
            ResetResendCounter();
            _versionUpdateDongle = new SoftwareVersion(args.Major, args.Minor, args.Build);
            _updateToolVersionRead = true;
        }

        /// <summary>
        /// Outside a check or update, a timeout means the charger is gone: the device is dropped
        /// and polling resumes. During a check or update the command is resent up to
        /// ResendValueTimeout times. With 2 left, the first two timeouts resend and the third
        /// either fails the update through UpdateError or ends the check through ExitThreadEvent.
        /// </summary>
        private void _commands_TimeoutOccured(object sender, Commands.SendErrorEventArgs args)
        {
            _checkCommunication = false;
            _sendError = false;
            if (!_checkDevice && !Update)
            {
                if (_deviceDetected)
                {
                    _presenter.AddDetailsText("Connection lost");
                }
                else if (_updateFileSet)
                {
                    _presenter.ClearDetailsText();
                    _presenter.AddDetailsText("Connection lost. Wait for connection");
                    _presenter.StatusText = "Please connect battery charging device";
                }
                // Cleared so that a reconnected charger is not treated as just updated.
                _deviceUpdated = false;
                SetNoDeviceDetected();

                // Restarts polling if the timer was stopped.
                if (!_connectionTimer.Enabled)
                    _connectionTimer.Start();
            }
            else
            {
                if (_resendCounterTimeout == 0)
                {
                    ResetResendCounter();
                    if (Update)
                    {
                        _presenter.AddDetailsText("Update failed. Device not responding.\nMake sure that the device is properly connected");
                        UpdateError("Update failed"); 
                    }
                    else
                    {
                        _presenter.ClearDetailsText();
                        _presenter.AddDetailsText("Wait for connection");
                        _presenter.StatusText = "Please connect battery charging device";
                       _updateSyncEvents.ExitThreadEvent.Set();
                    }
                }
                else
                {
                    _resendCounterTimeout--;
                    ResendCommand();
                }
            }
        }

        /// <summary>
        /// Display identity reply. Each byte array is decoded as ASCII and trimmed of '?' and NUL
        /// padding; a display setup number that is not a valid article number is replaced by the
        /// charger's.
        /// </summary>
        private void _commands_DisplayConfigInfoReceived(object sender, Commands.DisplayConfigInfoEventArgs args)
        {
            ResetResendCounter();

            _serialNumberDisplay = Encoding.ASCII.GetString(args.DisplayConfigInfo.DeviceSerialNumber, 0, args.DisplayConfigInfo.DeviceSerialNumber.Length).Trim(new char[] { '?' }).Trim(new char[] { '\0' });

            _setupArticleNumberDisplay = Encoding.ASCII.GetString(args.DisplayConfigInfo.SetupNumber, 0, args.DisplayConfigInfo.SetupNumber.Length).Trim(new char[] { '?' }).Trim(new char[] { '\0' });

            _deviceArticleNumberDisplay = Encoding.ASCII.GetString(args.DisplayConfigInfo.ArticleNumber, 0, args.DisplayConfigInfo.ArticleNumber.Length).Trim(new char[] { '?' }).Trim(new char[] { '\0' });

            if (!IsArticleNumberValid(_setupArticleNumberDisplay))
            {
                _setupArticleNumberDisplay = _setupArticleNumberCharger;
            }

            _updateSyncEvents.WakeUpEvent.Set();
        }

        private void _commands_DisplaySoftwareInfoReceived(object sender, Commands.DisplaySoftwareInfoEventArgs args)
        {
            ResetResendCounter();

            // Joined as major.minor.build so that IsFirmwareVersionGreater parses it the same way
            // as the file's version text.
            _firmwareVersionDisplay = args.DisplaySoftwareInfo.Major + "." + args.DisplaySoftwareInfo.Minor + "." + args.DisplaySoftwareInfo.Build;

            _updateSyncEvents.WakeUpEvent.Set();
        }

        /// <summary>
        /// A failed poll drops the device, and a CMDError answer to it is followed by
        /// Charger_LeaveProgrammingMode. For other commands: during CheckDevice a Wrong answer to
        /// DisplayExitBootloader counts as a normal step; CMDError sets _commandError for the
        /// worker to judge; any other answer is resent here.
        /// </summary>
        private void _commands_CommandError(object sender, Commands.CommandEventArgs args)
        {
            _checkCommunication = false;
            if (args.Command == Commands.ECommands.CheckCommunication)
            {
                _deviceUpdated = false;
                SetNoDeviceDetected();
                if (args.Answer == Commands.EAnswers.CMDError)
                {
                    _commands.Charger_LeaveProgrammingMode();
                }
            }
            else
            {
                if (args.Command == Commands.ECommands.DisplayExitBootloader && args.Answer == Commands.EAnswers.Wrong && _checkDevice == true)
                {
                    _updateSyncEvents.WakeUpEvent.Set();
                }
                else if (args.Answer == Commands.EAnswers.CMDError)
                {
                    _commandError = true;
                    _updateSyncEvents.WakeUpEvent.Set();
                }
                else
                    ResendCommand();
            }
        }

        /// <summary>
        /// A send failure means the dongle cannot be reached. When idle, polling restarts; during
        /// an update the update fails; during a check the check thread is told to end. A failed
        /// poll also drops the detected device.
        /// </summary>
        private void _commands_SendError(object sender, Commands.SendErrorEventArgs args)
        {
            _presenter.StatusText = "Please connect USB-dongle";
            _sendError = true;
            _checkCommunication = false;
            if (!Update && !_checkDevice)
            {
                _connectionTimer.Start();
            }
            else if (Update)
            {
                _presenter.AddDetailsText("Update failed. Device not responding.\nMake sure that the device is properly connected");
                UpdateError("Update failed");
            }
            else
            {
                _presenter.ClearDetailsText();
                _presenter.AddDetailsText("Connection lost. Wait for connection");
                _updateSyncEvents.ExitThreadEvent.Set();
            }
            if (_commands.LastCommand == Commands.ECommands.CheckCommunication)
            {
                _deviceUpdated = false;
                SetNoDeviceDetected();
            }
        }

        /// <summary>
        /// Any successful reply refills the resend budget. A poll reply starts CheckDevice on a
        /// background thread only when no device is known and no check is running, so repeated
        /// polls of the same device do not restart it; any other reply wakes the waiting worker.
        /// </summary>
        private void _commands_ResponseReceived(object sender, Commands.CommandEventArgs args)
        {
            ResetResendCounter();
            _checkCommunication = false;
            if (args.Command == Commands.ECommands.CheckCommunication)
            {
                if (_deviceDetected == false && _checkDevice == false)
                {
                    _connectionTimer.Stop();
                    _checkDevice = true;
                    _updateThread = new Thread(CheckDevice);
                    _updateThread.IsBackground = true;
                    _updateThread.Start();
                }
            }
            else
            {
                _updateSyncEvents.WakeUpEvent.Set();
            }
        }

        /// <summary>
        /// Builds a multi-byte read out of 16-bit replies: each reply stores its low byte and then
        /// its high byte, moves the address on by 2, and the next word is requested with the same
        /// read command until the end is reached. Example: 3 bytes from 0x3F00 give end 0x3F03.
        /// After the first reply the address is 0x3F02, so that word is requested; after the second
        /// it is 0x3F04, the worker wakes and uses bytes 0 to 2 of the 4 stored.
        /// </summary>
        private void _commands_MemoryDataReceived(object sender, Commands.MemoryDataEventArgs args)
        {
            ResetResendCounter();

            // A lock-bit read is a single reply; its low byte goes to index 0 without any address
            // bookkeeping.
            if (args.Command == Commands.ECommands.ChargerReadLockbits)
            {
                _readBuffer[0] = (byte)(args.Data & 0xFF);
                _updateSyncEvents.WakeUpEvent.Set();
                return;
            }

            // The test leaves room for both bytes; once the buffer is full a read error is raised
            // instead of writing past its end.
            if (_readBufferIndex < _readBuffer.Length - 1)
            {
                _readBuffer[_readBufferIndex++] = (byte)(args.Data & 0xFF);
                _readBuffer[_readBufferIndex++] = (byte)(args.Data >> 8);
                _readAddress += 2;
            }
            else
            {
                _readError = true;
                _updateSyncEvents.WakeUpEvent.Set();
            }

            if (_readAddress >= _readAddressEnd)
            {
                _updateSyncEvents.WakeUpEvent.Set();
            }
            else
            {

                // Repeats the command type of the reply, so one ReadMemory call keeps reading from
                // the same memory; a reply for any other command ends the read as an error.
                switch (args.Command)
                {
                    case Commands.ECommands.ChargerReadEEPROM:
                        _commands.Charger_ReadEEPROM(_readAddress);
                        break;

                    case Commands.ECommands.ChargerReadFlash:
                        _commands.Charger_ReadFlash(_readAddress);
                        break;

                    case Commands.ECommands.ChargerReadRAM:
                        _commands.Charger_ReadRAM(_readAddress);
                        break;

                    default:
                        _readError = true;
                        _updateSyncEvents.WakeUpEvent.Set();
                        break;
                }
            }
        }

        /// <summary>
        /// Passes the dongle's AES key and IV to the update file, then repeats the stored file
        /// selection, which can only be checked once the key is known.
        /// </summary>
        private void _commands_AesDataReceived(object sender, Commands.AesDataEventArgs args)
        {
            _updateFile.AESKey = args.Key;
            _updateFile.AESIV = args.Iv;

            _keySet = true;
            _sendError = false;
            _checkCommunication = false;
            if (String.IsNullOrEmpty(_updateFilename))
                _presenter.StatusText = "Please select firmware file";
            else
                _presenter_FilenameChanged(this, new FilenameChangedEventArgs(_updateFilename));
        }

        #region timer

        /// <summary>
        /// Init phase, one request per tick: first the dongle version, then, if the dongle is at
        /// least the supported version, the AES key, then it waits for a valid file. Once all three
        /// are in place the handler replaces itself with the polling handler. _checkCommunication
        /// stays set until a reply handler clears it, so a slow dongle has only one request
        /// outstanding.
        /// </summary>
        private void _connectionTimerInit_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_checkCommunication)
                return;

            _checkCommunication = true;
            if (_updateToolVersionRead)
            {
                if (_keySet)
                {
                    if (_updateFileSet)
                    {
                        // Swapping the handlers on the same timer moves it into the polling phase
                        // for good; the init steps do not run again.
                        _connectionTimer.Elapsed -= _connectionTimerInit_Elapsed;
                        _connectionTimer.Elapsed += _connectionTimer_Elapsed;
                        _checkCommunication = false;
                        // The flag is cleared so that the polling handler sends its first request
                        // on the next tick.
                        _connectionTimer.Start();
                    }
                    else
                    {
                        _presenter.StatusText = "Please select firmware file";
                    }
                }
                else
                {
                    if (_versionUpdateDongle < _versionUpdateDongleSupported)
                    {
                        _presenter.ClearDetailsText();
                        _presenter.AddDetailsText("Please contact technical support");
                        _presenter.StatusText = "Update dongle not supported by software";
                    }
                    else
                    {
                        if (!_sendError)
                        {
                            _presenter.ClearDetailsText();
                            _presenter.AddDetailsText("Wait for connection");
                            _presenter.StatusText = "Please connect battery charging device";
                        }
                        _commands.ReadAes();
                    }
                }
            }
            else
            {
                if (!_sendError)
                {
                    _presenter.ClearDetailsText();
                    _presenter.AddDetailsText("Wait for connection");
                    _presenter.StatusText = "Please connect battery charging device";
                }
                _commands.ReadUpdateToolVersion();
            }
        }

        /// <summary>
        /// Polling phase: while a file is loaded and no check or update is running, sends one
        /// CheckCommunication per tick when nothing else is outstanding; its reply may start
        /// CheckDevice. While a worker runs, the handler stops the timer.
        /// </summary>
        private void _connectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_updateFileSet)
            {
                if (!Update && !_checkDevice)
                {
                    if (_checkCommunication == false)
                    {
                        _checkCommunication = true;
                        _commands.CheckCommunication();
                    }
                }
                else
                {
                    _connectionTimer.Stop();
                }
            }
            else
            {
                _presenter.StatusText = "Please select firmware file";
            }
        }

        #endregion timer

        #endregion eventhandling
        #region update

        /// <summary>
        /// Reads the device's identity on a worker thread, sending one command per wake-up as
        /// checkDeviceState directs. With a display and a programmed flash the path is: display
        /// commands and display version, display into update mode, hardware number, choice of
        /// address layout, checksum of the last flash page, then firmware version, block bytes,
        /// setup number, article number, hardware version and serial from flash, and finally the
        /// display's config and its bootloader exit. With an empty flash these fields come from the
        /// EEPROM copy while the charger is in programming mode.
        /// </summary>
        private void CheckDevice()
        {
            _presenter.OpenFileEnabled = false;
            _presenter.RefreshButtonEnabled = false;

            // Larger resend budget during the check; it is set back to ResendValue at the end.
            _actualResendValue = ResendValueDuringDeviceCheck;

            CheckDeviceStates checkDeviceState = CheckDeviceStates.SetDisplayInNormalMode;

            bool chargerInProgrammingModus = false;

            _presenter.StatusText = "Read device informations...";
            _presenter.AddDetailsText("Reading device informations");

            _flashIsEmpty = false;
            _resendError = false;
            _commandError = false;
            _readError = false;

            // A display is assumed until it fails to answer the first command.
            _displayDetected = true;

            _firmwareVersionDisplay = "0.0.0";

            ResetResendCounter();

            // Both events are reset so that a signal left over from an earlier thread cannot
            // trigger a step before the first reply arrives.
            _updateSyncEvents.ExitThreadEvent.Reset();
            _updateSyncEvents.WakeUpEvent.Reset();

            _commands.Display_EnterNormalBootloaderMode(); //only for remove previous commands on display

            // Runs until WaitAny returns 0. Each wake-up first goes through the error flags, then
            // the switch sends the next command for the current state.
            while (WaitHandle.WaitAny(_updateSyncEvents.EventArray) != 0)
            {
                // A used-up resend budget is judged by where it happened. In programming mode the
                // charger is taken out of it first. On the first display command it means there is
                // no display, and the state moves on so that the switch below reads the hardware
                // number at once. On the hardware-number read it means the charger runs no
                // firmware, so it is put into programming mode and the number is read again.
                if (_resendError)
                {
                    _resendError = false;
                    if (chargerInProgrammingModus)
                    {
                        chargerInProgrammingModus = false;
                        checkDeviceState = CheckDeviceStates.LeaveChargerProgrammingModeAfterError;
                        _commands.Charger_LeaveProgrammingMode();
                        continue;
                    }
                    if (checkDeviceState == CheckDeviceStates.SetDisplayInNormalMode)
                    {
                        _displayDetected = false;
                        checkDeviceState = CheckDeviceStates.SetDisplayInUpdateModus;
                    }
                    else if (checkDeviceState == CheckDeviceStates.ReadHardwareSerialNumberFromCharger)
                    {
                        _presenter.AddDetailsText("Device flash is unprogrammed");
                        _flashIsEmpty = true;
                        _deviceUpdated = false;
                        checkDeviceState = CheckDeviceStates.SetChargerInProgrammingMode;
                        // SetDeviceAdresses only runs after the hardware number is read, so zeros
                        // are sent for page size, page count and processor type here.
                        _commands.Charger_EnterProgrammingMode(0, 0, 0);
                        continue;
                    }
                    else
                    {
                        _presenter.AddDetailsText("Device not responding");
                        break;
                    }
                }

                // For the display commands listed, and for the zero LastCommand value, a CMDError
                // is tolerated: the counter is reset and the switch goes on as if the command had
                // been answered. Other commands are resent.
                if (_commandError)
                {
                    _commandError = false;
                    if (_commands.LastCommand == 0 ||
                        _commands.LastCommand == Commands.ECommands.DisplayGetSoftwareInfo ||
                        _commands.LastCommand == Commands.ECommands.DisplayEnterNormalBootloaderMode ||
                        _commands.LastCommand == Commands.ECommands.DisplayExitBootloader)
                    {
                        ResetResendCounter();
                    }
                    else
                    {
                        ResendCommand();
                        continue;
                    }
                }

                // A read error in programming mode first leaves programming mode, and the
                // LeaveChargerProgrammingModeAfterError step then ends the check with no device.
                if (_readError)
                {
                    _readError = false;
                    if (chargerInProgrammingModus)
                    {
                        checkDeviceState = CheckDeviceStates.LeaveChargerProgrammingModeAfterError;
                        _commands.Charger_LeaveProgrammingMode();
                        continue;
                    }
                    _presenter.AddDetailsText("Error reading device");
                    break;
                }

                switch (checkDeviceState)
                {
                    case CheckDeviceStates.SetDisplayInNormalMode:
                        checkDeviceState = CheckDeviceStates.ExitDisplayFromBootloader;
                        _commands.Display_ExitBootloader();
                        break;

                    case CheckDeviceStates.ExitDisplayFromBootloader:
                        checkDeviceState = CheckDeviceStates.ReadDisplaySoftwareInfo;
                        _commands.Display_GetSoftwareInfo();
                        break;

                    case CheckDeviceStates.ReadDisplaySoftwareInfo:
                        checkDeviceState = CheckDeviceStates.SetDisplayInUpdateModus;
                        _commands.Display_StartUpdate();
                        break;

                    case CheckDeviceStates.SetDisplayInUpdateModus:
                        checkDeviceState = CheckDeviceStates.ReadHardwareSerialNumberFromCharger;
                        // The hardware article number has a fixed EEPROM address in both layouts,
                        // which is why it can be read before SetDeviceAdresses runs.
                        ReadMemory((ushort)EEPROMAdr.HardwareArticleNr, (ushort)EEPROMAdr.HardwareArticleNrLength, MemoryType.EEPROM);
                        break;

                    case CheckDeviceStates.ReadHardwareSerialNumberFromCharger:
                        // Decoded as ASCII, trimmed of '?' and NUL padding and cut to 9
                        // characters, so only the "d,ddd,ddd" form can pass IsArticleNumberValid.
                        _hardwareArticleNumber = Encoding.ASCII.GetString(_readBuffer, 0, (int)EEPROMAdr.HardwareArticleNrLength).Trim(new char[] { '?' }).Trim(new char[] { '\0' });
                        if (_hardwareArticleNumber.Length > 9)
                            _hardwareArticleNumber = _hardwareArticleNumber.Substring(0, 9);
                        if (!IsArticleNumberValid(_hardwareArticleNumber))
                        {
                            _presenter.AddDetailsText("Invalid hardware number");
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;
                        }
                        ProzessorType prozessor = ProzessorType.ATmega16;
                        if (_hardwareArticleNumber == _twinHardwareArticleNumber)
                        {
                            prozessor = ProzessorType.AT90Can32;
                        }
                        SetDeviceAdresses(prozessor);
                        // With an empty flash, the version, block and setup fields are read from
                        // their EEPROM copies and the last-page checksum is skipped.
                        if (_flashIsEmpty)
                        {
                            checkDeviceState = CheckDeviceStates.ReadFirmwareVersionFromCharger;
                            ReadMemory(_deviceAdresses.EEPROM.FirmwareVersion, (ushort)DataLength.FirmwareVersionLength, MemoryType.EEPROM);
                        }
                        else
                        {
                            checkDeviceState = CheckDeviceStates.LoadLastFlashPage;
                            ReadMemory(_deviceAdresses.Flash.LastPage, _deviceAdresses.Flash.PageSize, MemoryType.Flash);
                        }
                        break;

                    // Checks the last flash page: the ushort in its final two bytes must equal the
                    // wrapping 16-bit sum of all bytes before them. A mismatch marks the flash as
                    // empty and restarts the reads in programming mode; an exception while reading
                    // the buffer ends the check.
                    case CheckDeviceStates.LoadLastFlashPage:
                        ushort crc;
                        try
                        {
                            crc = BitConverter.ToUInt16(_readBuffer, _deviceAdresses.Flash.PageSize - 2);
                            if (CalcChecksum(_readBuffer, _deviceAdresses.Flash.PageSize - 2) != crc)
                            {
                                _flashIsEmpty = true;
                                checkDeviceState = CheckDeviceStates.SetChargerInProgrammingMode;
                                _commands.Charger_EnterProgrammingMode(0, 0, 0);
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            _presenter.AddDetailsText("Error reading device settings");
                            _presenter.AddDetailsText("Invalid setup number");
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;
                        }
                        checkDeviceState = CheckDeviceStates.ReadFirmwareVersionFromCharger;
                        ReadMemory(_deviceAdresses.Flash.FirmwareVersion, (ushort)DataLength.FirmwareVersionLength, MemoryType.Flash);
                        break;

                    case CheckDeviceStates.SetChargerInProgrammingMode:
                        // From here on, any error branch above leaves programming mode before the
                        // check ends.
                        chargerInProgrammingModus = true;
                        checkDeviceState = CheckDeviceStates.ReadHardwareSerialNumberFromCharger;
                        ReadMemory((ushort)EEPROMAdr.HardwareArticleNr, (ushort)EEPROMAdr.HardwareArticleNrLength, MemoryType.EEPROM);
                        break;

                    case CheckDeviceStates.ReadFirmwareVersionFromCharger:
                        // With an empty flash the text becomes "unprogrammed", although the bytes
                        // of the EEPROM copy are still kept as the raw version.
                        if (_flashIsEmpty)
                            _firmwareVersionCharger = "unprogrammed";
                        else
                            _firmwareVersionCharger = _readBuffer[0] + "." + _readBuffer[1] + "." + _readBuffer[2];
                        _firmwareVersionChargerMajor = _readBuffer[0];
                        _firmwareVersionChargerMinor = _readBuffer[1];
                        _firmwareVersionChargerBuild = _readBuffer[2];
                        checkDeviceState = CheckDeviceStates.ReadBlockNameAndCustomerFromCharger;
                        if (_flashIsEmpty)
                        {
                            ReadMemory(_deviceAdresses.EEPROM.BlockCustomerAndName, (ushort)DataLength.BlockCustomerAndNameLength, MemoryType.EEPROM);
                        }
                        else
                        {
                            ReadMemory(_deviceAdresses.Flash.BlockCustomerAndName, (ushort)DataLength.BlockCustomerAndNameLength, MemoryType.Flash);
                        }
                        break;

                    case CheckDeviceStates.ReadBlockNameAndCustomerFromCharger:
                        _blockCustomer = _readBuffer[0];
                        _blockName = _readBuffer[1];
                        checkDeviceState = CheckDeviceStates.ReadSetupArticleNumberFromCharger;
                        if (_flashIsEmpty)
                        {
                            ReadMemory(_deviceAdresses.EEPROM.SetupArticleNumber, (ushort)DataLength.SetupArticleNumberLength, MemoryType.EEPROM);
                        }
                        else
                        {
                            ReadMemory(_deviceAdresses.Flash.SetupArticleNumber, (ushort)DataLength.SetupArticleNumberLength, MemoryType.Flash);
                        }
                        break;

                    // A missing or invalid stored setup number is derived from the block bytes; if
                    // that also fails, the check ends with no device.
                    case CheckDeviceStates.ReadSetupArticleNumberFromCharger:
                        _setupArticleNumberCharger = Encoding.ASCII.GetString(_readBuffer, 0, (int)DataLength.SetupArticleNumberLength).Trim(new char[] { '?' }).Trim(new char[] { '\0' });
                        if (!IsArticleNumberValid(_setupArticleNumberCharger))
                        {
                            _setupArticleNumberCharger = GetSetupNumberFromBlockNameAndCostumer(_blockCustomer, _blockName);
                        }
                        if (!IsArticleNumberValid(_setupArticleNumberCharger))
                        {
                            _presenter.AddDetailsText("Invalid setup number");
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;
                        }
                        checkDeviceState = CheckDeviceStates.ReadDeviceArticlNumberFromCharger;
                        if (_flashIsEmpty)
                        {
                            ReadMemory(_deviceAdresses.EEPROM.DeviceArticleNumber, (ushort)DataLength.DeviceArticleNumberLength, MemoryType.EEPROM);
                        }
                        else
                        {
                            ReadMemory(_deviceAdresses.Flash.DeviceArticleNumber, (ushort)DataLength.DeviceArticleNumberLength, MemoryType.Flash);
                        }
                        break;

                    case CheckDeviceStates.ReadDeviceArticlNumberFromCharger:
                        _deviceArticleNumberCharger = Encoding.ASCII.GetString(_readBuffer, 0, (int)DataLength.DeviceArticleNumberLength).Trim(new char[] { '?' }).Trim(new char[] { '\0' });
                        if (!IsArticleNumberValid(_deviceArticleNumberCharger))
                        {
                            _presenter.AddDetailsText("Invalid article number");
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;
                        }
                        checkDeviceState = CheckDeviceStates.ReadHardwareVersion;
                        // The hardware version is read from a fixed EEPROM address in both
                        // layouts.
                        ReadMemory(0x30, (ushort)DataLength.HwVersion, MemoryType.EEPROM);
                        break;

                    case CheckDeviceStates.ReadHardwareVersion:
                        _hwVersion = Encoding.ASCII.GetString(_readBuffer, 0, (int)DataLength.HwVersion).Trim(new char[] { '?' }).Trim(new char[] { '\0' });
                        if (!HwVersionIsValid(_hwVersion))
                        {
                            _presenter.AddDetailsText("HwVersion is invalid");
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;
                        }
                        checkDeviceState = CheckDeviceStates.ReadDeviceSerialNumberFromCharger;
                        if (_flashIsEmpty)
                        {
                            ReadMemory(_deviceAdresses.EEPROM.DeviceSerialNumber, (ushort)DataLength.DeviceSerialNumberLength, MemoryType.EEPROM);
                        }
                        else
                        {
                            ReadMemory(_deviceAdresses.Flash.DeviceSerialNumber, (ushort)DataLength.DeviceSerialNumberLength, MemoryType.Flash);
                        }
                        break;

                    // In programming mode the charger leaves it first. With a display, its config
                    // is read next and it exits its bootloader; without one, the device is
                    // reported at once.
                    case CheckDeviceStates.ReadDeviceSerialNumberFromCharger:
                        _serialNumberCharger = Encoding.ASCII.GetString(_readBuffer, 0, (int)DataLength.DeviceSerialNumberLength).Trim(new char[] { '?' }).Trim(new char[] { '\0' });
                        if (_flashIsEmpty)
                        {
                            checkDeviceState = CheckDeviceStates.LeaveChargerProgrammingMode;
                            _commands.Charger_LeaveProgrammingMode();
                        }
                        else if (_displayDetected)
                        {
                            checkDeviceState = CheckDeviceStates.ReadDisplayConfigInfo;
                            _commands.Display_GetConfigInfo();
                        }
                        else
                        {
                            _deviceDetected = true;
                            _updateSyncEvents.ExitThreadEvent.Set();
                        }
                        break;

                    // Reached after leaving programming mode because of an error; it ends the
                    // check without setting _deviceDetected.
                    case CheckDeviceStates.LeaveChargerProgrammingModeAfterError:
                        chargerInProgrammingModus = false;
                        _displayDetected = false;
                        _updateSyncEvents.ExitThreadEvent.Set();
                        break;

                    case CheckDeviceStates.LeaveChargerProgrammingMode:
                        chargerInProgrammingModus = false;
                        if (_displayDetected)
                        {
                            checkDeviceState = CheckDeviceStates.ReadDisplayConfigInfo;
                            _commands.Display_GetConfigInfo();
                        }
                        else
                        {
                            _deviceDetected = true;
                            _updateSyncEvents.ExitThreadEvent.Set();
                        }
                        break;

                    case CheckDeviceStates.ReadDisplayConfigInfo:
                        checkDeviceState = CheckDeviceStates.ExitDisplayFromBootloaderAtEnd;
                        _commands.Display_ExitBootloader();
                        break;

                    case CheckDeviceStates.ExitDisplayFromBootloaderAtEnd:
                        _deviceDetected = true;
                        _updateSyncEvents.ExitThreadEvent.Set();
                        break;

                    default:
                        _updateSyncEvents.ExitThreadEvent.Set();
                        break;
                }
            }

            // A check that did not finish still marks the device as detected after the warning, so
            // polling starts no new check for it until a timeout or error clears the flag.
            if (_deviceDetected)
            {
                _presenter.StatusText = "Device detected";
                EnableUpdateIfValidAndNeccessary();
            }
            else
            {
                _presenter.ShowDetails();
                _presenter.StatusText = "Unknown device";
                _presenter.ShowMessageBox("Unknown device", true);
                _deviceDetected = true;
            }

            _presenter.OpenFileEnabled = true;
            _presenter.RefreshButtonEnabled = true;
            // Restores the normal resend budget; polling resumes and the thread ends.
            _actualResendValue = ResendValue;
            _checkDevice = false;
            _connectionTimer.Start();
        }

        private bool HwVersionIsValid(string hwVersion)
        {
            return true;
        }

        /// <summary>
        /// Updates the charger on a worker thread. For a programmed flash: check both status
        /// registers for the battery bit; copy the last flash page to EEPROM byte by byte, followed
        /// by a 21-byte block of version, block bytes and setup number; read both back to verify;
        /// enter programming mode, erase, write all file pages, write the saved page back, check
        /// the fuses, set the lock bits, leave programming mode and set the charger idle. An empty
        /// flash skips the saving and restores the page from the EEPROM copy.
        /// </summary>
        private void Charger_DoUpdate()
        {
            _presenter.ClearDetailsText();

            UpdateChargerStates updateChargerStates = UpdateChargerStates.CheckIfBatteryIsDetected;

            // Page size and page count from the update file replace the values SetDeviceAdresses
            // chose, and lastFlashPage below is sized from this page size.
            _deviceAdresses.Flash.PageSize = (ushort)_updateFileData.ChargerData.PageSize;
            _deviceAdresses.Flash.PageAmount = (ushort)_updateFileData.ChargerData.PageAmount;

            // Selects the charger image for this setup number and hardware version; on failure the
            // method returns before any command is sent.
            if (!_updateFile.ReadFirmware(_setupArticleNumberCharger, UpdateFile.Device.Charger, _hwVersion))
            {
                _presenter.AddDetailsText("Error reading firmware file.\n      Please download the latest firmware file");
                _presenter.ShowMessageBox("Error reading firmware file", false);
                Update = false;
                SetNoDeviceDetected();
                _connectionTimer.Start();
                return;
            }

            _presenter.AddDetailsText("Start update");

            _resendError = false;
            _readError = false;
            _commandError = false;
            _updateSuccessfull = true;

            // Counts down from 2 so that both main status registers are checked.
            ushort checkBatteryDetectedCounter = 2;
            ushort pageCounter = 0;
            ushort byteCounter = 0;
            ushort endEEPROMAdress = 0;
            ushort lastEEPROMAdress = 0;

            bool chargerInProgrammingModus = false;

            ushort numberLength = 21; //3 bytes firmware version, 2 bytes block customer and name, 16 bytes setup number
            byte[] setupNumber = new byte[numberLength];

            byte[] lastFlashPage = new byte[_deviceAdresses.Flash.PageSize];

            _updateSyncEvents.ExitThreadEvent.Reset();
            _updateSyncEvents.WakeUpEvent.Reset();

            // The first command depends on the device: a display is first put into update mode;
            // with an empty flash the charger enters programming mode with the file's layout;
            // otherwise the battery check starts.
            if (_displayDetected)
            {
                updateChargerStates = UpdateChargerStates.SetDisplayInUpdateModus;
                _commands.Display_StartUpdate();
            }
            else if (_flashIsEmpty)
            {
                updateChargerStates = UpdateChargerStates.EnterProgrammingMode;
                _commands.Charger_EnterProgrammingMode(_deviceAdresses.Flash.PageSize, _deviceAdresses.Flash.PageAmount, (byte)_deviceAdresses.ProzessorType);
            }
            else
            {
                updateChargerStates = UpdateChargerStates.CheckIfBatteryIsDetected;
                ReadMemory(_deviceAdresses.RAM.MainStatusRegister1, 2, MemoryType.RAM);
            }

            while (WaitHandle.WaitAny(_updateSyncEvents.EventArray) != 0)
            {
                if (_resendError)
                {
                    _resendError = false;

                    // The first resend failure in programming mode tries to leave it; a second
                    // failure, or one outside programming mode, fails the update.
                    if (chargerInProgrammingModus && updateChargerStates != UpdateChargerStates.LeaveProgrammingModeAfterError)
                    {
                        updateChargerStates = UpdateChargerStates.LeaveProgrammingModeAfterError;
                        _commands.Charger_LeaveProgrammingMode();
                    }
                    else
                    {
                        _presenter.AddDetailsText("Update failed. Device not responding.\n      Make sure that the device is properly connected");
                        UpdateError("Update failed");
                    }
                }
                else if (_readError)
                {
                    _readError = false;
                    _presenter.AddDetailsText("Update failed. Error reading device");
                    UpdateError("Update failed");
                }
                else
                {
                    // A CMDError is resent unless LastCommand holds the zero value, in which case
                    // the switch runs.
                    if (_commandError)
                    {
                        _commandError = false;
                        if (_commands.LastCommand != 0)
                        {
                            ResendCommand();
                            continue;
                        }
                    }

                    switch (updateChargerStates)
                    {
                        case UpdateChargerStates.SetDisplayInUpdateModus:
                            ResetResendCounter();

                            if (_flashIsEmpty)
                            {
                                updateChargerStates = UpdateChargerStates.EnterProgrammingMode;
                                _commands.Charger_EnterProgrammingMode(_deviceAdresses.Flash.PageSize, _deviceAdresses.Flash.PageAmount, (byte)_deviceAdresses.ProzessorType);
                            }
                            else
                            {
                                updateChargerStates = UpdateChargerStates.CheckIfBatteryIsDetected;
                                ReadMemory(_deviceAdresses.RAM.MainStatusRegister1, 2, MemoryType.RAM);
                            }
                            break;


                        case UpdateChargerStates.CheckIfBatteryIsDetected:
                            // Example: a status byte of 0x05 has bit 0x01 set, so the update
                            // stops; 0x04 passes.
                            if ((_readBuffer[0] & ChargerBatteryIsDetectedBit) != 0)
                            {
                                _presenter.AddDetailsText("Please disconnect battery before update");
                                UpdateError("Please disconnect battery before update");
                                break;
                            }
                            // First pass: the counter goes from 2 to 1 and the second register is
                            // read. Second pass: it reaches 0 and saving starts. In the ATmega16
                            // layout both register addresses are equal, so the same register is
                            // read twice.
                            if (--checkBatteryDetectedCounter == 1)
                            {
                                ReadMemory(_deviceAdresses.RAM.MainStatusRegister2, 2, MemoryType.RAM);
                            }
                            else
                            {
                                _presenter.AddDetailsText("Save device settings");
                                updateChargerStates = UpdateChargerStates.LoadLastFlashPage;
                                ReadMemory(_deviceAdresses.Flash.LastPage, _deviceAdresses.Flash.PageSize, MemoryType.Flash);
                            }
                            break;

                        // Keeps its own copy because _readBuffer is reused by later reads; the
                        // checksum must match or the update stops before anything is erased.
                        case UpdateChargerStates.LoadLastFlashPage:
                            Array.Copy(_readBuffer, 0, lastFlashPage, 0, lastFlashPage.Length);
                            ushort crc;
                            try
                            {
                                crc = BitConverter.ToUInt16(lastFlashPage, _deviceAdresses.Flash.PageSize - 2);
                                if (CalcChecksum(lastFlashPage, _deviceAdresses.Flash.PageSize - 2) != crc)
                                {
                                    _presenter.AddDetailsText("Update failed. Error reading device settings");
                                    UpdateError("Update failed");
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                _presenter.AddDetailsText("Update failed. Error reading device settings");
                                UpdateError("Update failed");
                                break;
                            }
                            updateChargerStates = UpdateChargerStates.SaveLastFlashPageToEEPROM;
                            lastEEPROMAdress = _deviceAdresses.EEPROM.FirstEmptyAdress;
                            // For ATmega16 the copy spans 0x100 up to 0x180 (128 bytes); for
                            // AT90Can32 it spans 0x200 up to 0x300 (256 bytes).
                            endEEPROMAdress = (ushort)(lastEEPROMAdress + _deviceAdresses.Flash.PageSize);
                            byteCounter = 0;
                            // Each EEPROM write is one command; the next byte is written when its
                            // reply wakes the loop.
                            _commands.Charger_WriteEEPROM(lastEEPROMAdress, lastFlashPage[byteCounter]);
                            break;

                        // Runs once per acknowledged write and moves the counter and address on.
                        // After the last page byte it switches to the 21-byte block that starts
                        // where the page copy ends; on ATmega16 the reply for 0x17F brings the
                        // address to 0x180 and triggers the switch.
                        case UpdateChargerStates.SaveLastFlashPageToEEPROM:
                            byteCounter++;
                            _presenter.ActualProgressValue++;
                            lastEEPROMAdress++;
                            if (lastEEPROMAdress >= endEEPROMAdress)
                            {
                                updateChargerStates = UpdateChargerStates.SaveSetupNumberAndFirmwareVersionToEEPROM;
                                byteCounter = 0;
                                // Block layout: bytes 0 to 2 hold the firmware version, 3 the
                                // customer, 4 the name, and 5 to 20 the setup number padded with
                                // 0xFF. The block starts at FirstEmptyAdress plus PageSize, which
                                // are the addresses SetDeviceAdresses gives the EEPROM copies of
                                // these fields, so CheckDevice reads them there when the flash is
                                // empty.
                                setupNumber[0] = _firmwareVersionChargerMajor;
                                setupNumber[1] = _firmwareVersionChargerMinor;
                                setupNumber[2] = _firmwareVersionChargerBuild;
                                setupNumber[3] = _blockCustomer;
                                setupNumber[4] = _blockName;
                                try
                                {
                                    int startIndex = 5;
                                    for (int i = startIndex; i < (int)DataLength.SetupArticleNumberLength + startIndex; i++)
                                    {
                                        setupNumber[i] = 0xFF;                      //clear setup number in buffer
                                    }
                                    lastEEPROMAdress = (ushort)(_deviceAdresses.EEPROM.FirstEmptyAdress + _deviceAdresses.Flash.PageSize);
                                    endEEPROMAdress = (ushort)(lastEEPROMAdress + numberLength);
                                    // Valid setup numbers have 9 or 13 characters and fit the 16
                                    // bytes; for example "4,001,660" fills bytes 5 to 13, and
                                    // bytes 14 to 20 stay 0xFF.
                                    Array.Copy(Encoding.ASCII.GetBytes(_setupArticleNumberCharger), 0, setupNumber, startIndex, _setupArticleNumberCharger.Length);
                                    _commands.Charger_WriteEEPROM(lastEEPROMAdress, setupNumber[byteCounter]);
                                }
                                catch (ArgumentOutOfRangeException)
                                {
                                    _presenter.AddDetailsText("Update failed. Error saving device settings");
                                    UpdateError("Update failed");
                                }
                                break;
                            }
                            
                            // Keeps the array index in range in case the address range and the
                            // counter disagree.
                            if (byteCounter >= lastFlashPage.Length)
                            {
                                _presenter.AddDetailsText("Update failed. Error saving device settings");
                                UpdateError("Update failed");
                                break;
                            }
                                _commands.Charger_WriteEEPROM(lastEEPROMAdress, lastFlashPage[byteCounter]);
                            break;

                        case UpdateChargerStates.SaveSetupNumberAndFirmwareVersionToEEPROM:
                            byteCounter++;
                            _presenter.ActualProgressValue++;
                            lastEEPROMAdress++;
                            // After the 21st acknowledged write, the page copy is read back from
                            // FirstEmptyAdress; the block itself is read back in the next state.
                            if (lastEEPROMAdress >= endEEPROMAdress)
                            {
                                _presenter.AddDetailsText("Verify device settings");
                                updateChargerStates = UpdateChargerStates.VerifyLastPageInEEPROM;
                                ReadMemory(_deviceAdresses.EEPROM.FirstEmptyAdress, _deviceAdresses.Flash.PageSize, MemoryType.EEPROM);
                                break;
                            }
                            
                            if (byteCounter >= setupNumber.Length)
                            {
                                _presenter.AddDetailsText("Update failed. Error saving device settings");
                                UpdateError("Update failed");
                                break;
                            }
                            _commands.Charger_WriteEEPROM(lastEEPROMAdress, setupNumber[byteCounter]);
                            break;

                        // Compares the read-back page with the saved copy byte by byte before
                        // anything is erased.
                        case UpdateChargerStates.VerifyLastPageInEEPROM:
                            if (_readBuffer.Length < lastFlashPage.Length)
                            {
                                _presenter.AddDetailsText("Update failed. Error verifying device settings");
                                UpdateError("Update failed");
                                break;
                            }
                            for (int i = 0; i < lastFlashPage.Length; i++)
                            {
                                if (_readBuffer[i] != lastFlashPage[i])
                                {
                                    _presenter.AddDetailsText("Update failed. Error verifying device settings");
                                    UpdateError("Update failed");
                                    break;
                                }
                            }
                            updateChargerStates = UpdateChargerStates.VerifySetupNumberAndFirmwareVersionInEEPROM;

                            ReadMemory((ushort)(_deviceAdresses.EEPROM.FirstEmptyAdress + _deviceAdresses.Flash.PageSize), numberLength, MemoryType.EEPROM);
                            break;

                        case UpdateChargerStates.VerifySetupNumberAndFirmwareVersionInEEPROM:
                            if (_readBuffer.Length < setupNumber.Length)
                            {
                                _presenter.AddDetailsText("Update failed. Error verifying device settings");
                                UpdateError("Update failed");
                                break;
                            }
                            for (int i = 0; i < setupNumber.Length; i++)
                            {
                                if (setupNumber[i] != _readBuffer[i])
                                {
                                    _presenter.AddDetailsText("Update failed. Error verifying device settings");
                                    UpdateError("Update failed");
                                    break;
                                }
                            }
                            // Programming mode is entered with the file's page size and page
                            // count.
                            updateChargerStates = UpdateChargerStates.EnterProgrammingMode;
                            _commands.Charger_EnterProgrammingMode((ushort)_updateFile.PageSize, (ushort)_updateFile.PageCount, (byte)_deviceAdresses.ProzessorType);
                            break;

                        // With an empty flash nothing was saved in this run, so the last page is
                        // taken from the EEPROM copy of an earlier run once its checksum is
                        // checked.
                        case UpdateChargerStates.EnterProgrammingMode:
                            chargerInProgrammingModus = true;
                            if (_flashIsEmpty)
                            {
                                updateChargerStates = UpdateChargerStates.LoadLastFlashPageFromEEPROM;
                                ReadMemory(_deviceAdresses.EEPROM.FirstEmptyAdress, _deviceAdresses.Flash.PageSize, MemoryType.EEPROM);
                            }
                            else
                            {
                                updateChargerStates = UpdateChargerStates.EraseDevice;
                                _presenter.AddDetailsText("Erasing");
                                _commands.Charger_EraseDevice();
                            }
                            break;

                        case UpdateChargerStates.EraseDevice:
                            _presenter.AddDetailsText("Programming");
                            updateChargerStates = UpdateChargerStates.WriteFlashPages;
                            pageCounter = 0;
                            // Pages are written in order from index 0, and each reply triggers the
                            // next page.
                            _commands.Charger_WriteFlashPage(pageCounter, _updateFile.GetPage(pageCounter), _deviceAdresses.Flash.PageSize);
                            break;

                        case UpdateChargerStates.LoadLastFlashPageFromEEPROM:
                            Array.Copy(_readBuffer, 0, lastFlashPage, 0, lastFlashPage.Length);
                            try
                            {
                                crc = BitConverter.ToUInt16(lastFlashPage, _deviceAdresses.Flash.PageSize - 2);
                                if (CalcChecksum(lastFlashPage, _deviceAdresses.Flash.PageSize - 2) != crc)
                                {
                                    _presenter.AddDetailsText("Update failed. Error reading device settings");
                                    UpdateError("Update failed");
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                _presenter.AddDetailsText("Update failed. Error reading device settings");
                                UpdateError("Update failed");
                                break;
                            }
                            updateChargerStates = UpdateChargerStates.EraseDevice;
                            _presenter.AddDetailsText("Erasing");
                            _commands.Charger_EraseDevice();
                            break;

                        // After the last file page, the saved settings page is written to page
                        // PageAmount minus 1. Example: with PageAmount 128 it goes to page 127,
                        // after pages 0 to PageCount minus 1 from the file.
                        case UpdateChargerStates.WriteFlashPages:
                            _presenter.ActualProgressValue++;
                            if (++pageCounter >= _updateFile.PageCount)
                            {
                                updateChargerStates = UpdateChargerStates.WriteLastFlashPage;
                                _commands.Charger_WriteFlashPage((ushort)(_deviceAdresses.Flash.PageAmount - 1), lastFlashPage, _deviceAdresses.Flash.PageSize);

                            }
                            else
                            {
                                _commands.Charger_WriteFlashPage(pageCounter, _updateFile.GetPage(pageCounter), _deviceAdresses.Flash.PageSize);
                            }
                            break;

                        case UpdateChargerStates.WriteLastFlashPage:
                            // The fuse values and the lock byte come from SetDeviceAdresses for
                            // the detected processor.
                            updateChargerStates = UpdateChargerStates.CheckFusebits;
                            _commands.Charger_CheckFusebits(_deviceAdresses.Fusebits.High, _deviceAdresses.Fusebits.Low, _deviceAdresses.Fusebits.Extended);
                            break;

                        case UpdateChargerStates.CheckFusebits:
                            updateChargerStates = UpdateChargerStates.SetLockbits;
                            _commands.Charger_SetLockbits(_deviceAdresses.Lockbits);
                            break;

                        case UpdateChargerStates.SetLockbits:
                            updateChargerStates = UpdateChargerStates.LeaveProgrammingMode;
                            _commands.Charger_LeaveProgrammingMode();
                            break;

                        case UpdateChargerStates.LeaveProgrammingMode:
                            chargerInProgrammingModus = false;
                            updateChargerStates = UpdateChargerStates.SetModusToIdle;
                            // The mode change is the last command; its reply ends the loop with
                            // _updateSuccessfull still true.
                            _commands.Charger_ChangeMode(ChargerStateIdle);
                            break;

                        case UpdateChargerStates.SetModusToIdle:
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;
                        case UpdateChargerStates.LeaveProgrammingModeAfterError:
                            chargerInProgrammingModus = false;
                            _presenter.AddDetailsText("Update failed. Device not responding.\n      Make sure that the device is properly connected");
                            UpdateError("Update failed");
                            break;

                        default:
                            _presenter.AddDetailsText("Update failed. Device not responding.\n      Make sure that the device is properly connected");
                            UpdateError("Update failed");
                            break;
                    }
                }
            }

            // If the loop ends while the charger is still in programming mode, one more leave
            // command is sent without waiting for its reply.
            if (chargerInProgrammingModus)
                _commands.Charger_LeaveProgrammingMode();

            if (_updateSuccessfull)
            {
                _deviceUpdated = true;
                _presenter.AddDetailsText("Update finished");
                // With a display and a newer display image, the display update starts on a new
                // thread and this method returns without resetting Update, so the window stays in
                // the programming state until Display_DoUpdate finishes.
                if (_displayDetected)
                {
                    if (IsFirmwareVersionGreater(_updateFileData.DisplayData.FirmwareVersion, _firmwareVersionDisplay))
                    {
                        _updateThread = new Thread(Display_DoUpdate);
                        _updateThread.Priority = ThreadPriority.Highest;
                        _updateThread.Start();
                        return;
                    }

                    _commands.Display_ExitBootloader();
                    _presenter.StatusText = "Update successful";
                    _presenter.ShowMessageBox("Update successful", false);
                    _presenter.ClearDetailsText();
                }
                else
                {
                    _presenter.StatusText = "Update successful";
                    _presenter.ShowMessageBox("Update successful", false);
                    _presenter.ClearDetailsText();
                }
            }
            Update = false;
            SetNoDeviceDetected();
            _connectionTimer.Start();
        }

        /// <summary>
        /// Updates the display on a worker thread: put it into update mode, check both battery
        /// status registers, enter programming mode, write all file pages from 0, return to normal
        /// bootloader mode, exit the bootloader and set the charger idle. Errors go through the
        /// same exit commands before the update fails.
        /// </summary>
        private void Display_DoUpdate()
        {
            UpdateDisplayStates updateDisplayStates = UpdateDisplayStates.SetDisplayInUpdateModus;

            _deviceAdresses.Flash.PageSize = (ushort)_updateFileData.DisplayData.PageSize;
            _deviceAdresses.Flash.PageAmount = (ushort)_updateFileData.DisplayData.PageAmount;

            // The display image is chosen by _setupArticleNumberDisplay, which
            // EnableUpdateIfValidAndNeccessary sets to the charger's setup number.
            if (!_updateFile.ReadFirmware(_setupArticleNumberDisplay, UpdateFile.Device.Display, _hwVersion))
            {
                _presenter.AddDetailsText("Error reading firmware file.\n      Please download the latest firmware file");
                _presenter.ShowMessageBox("Error reading firmware file", false);
                Update = false;
                SetNoDeviceDetected();
                _connectionTimer.Start();
                return;
            }

            _presenter.AddDetailsText("Start display update");

            _readError = false;
            _commandError = false;
            _resendError = false;
            ResetResendCounter();

            ushort checkBatteryDetectedCounter = 2;
            ushort pageCounter = 0;
            bool displayInProgrammingModus = false;

            _updateSuccessfull = true;

            _updateSyncEvents.ExitThreadEvent.Reset();
            _updateSyncEvents.WakeUpEvent.Reset();

            _commands.Display_StartUpdate();

            while (WaitHandle.WaitAny(_updateSyncEvents.EventArray) != 0)
            {
                if (_resendError)
                {
                    _resendError = false;
                    // A resend failure during the recovery steps fails the update at once;
                    // otherwise the recovery depends on whether programming mode was entered.
                    if (updateDisplayStates == UpdateDisplayStates.EnterNormalModeAfterError || updateDisplayStates == UpdateDisplayStates.ExitBootloaderAfterError)
                    {
                        _presenter.AddDetailsText("Update failed. Device not responding.\n      Make sure that the device is properly connected");
                        UpdateError("Update failed");
                    }
                    else if (displayInProgrammingModus)
                    {
                        updateDisplayStates = UpdateDisplayStates.EnterNormalModeAfterError;
                        // As on the normal path, the display leaves programming mode for its
                        // normal bootloader mode before it exits the bootloader.
                        _commands.Display_EnterNormalBootloaderMode();
                    }
                    else
                    {
                        updateDisplayStates = UpdateDisplayStates.ExitBootloaderAfterError;
                        _commands.Display_ExitBootloader();
                    }
                }
                else if (_readError)
                {
                    _readError = false;
                    _presenter.AddDetailsText("Update failed. Error reading device");
                    UpdateError("Update failed");
                }
                else
                {
                    if (_commandError)
                    {
                        _commandError = false;
                        // A CMDError on the mode-change commands, or with the zero LastCommand
                        // value, is taken as done and the switch goes on; for page writes and
                        // reads the command is resent.
                        if (_commands.LastCommand != Commands.ECommands.DisplayEnterNormalBootloaderMode
                            && _commands.LastCommand != Commands.ECommands.DisplayEnterProgrammingMode
                            && _commands.LastCommand != Commands.ECommands.DisplayExitBootloader
                        && _commands.LastCommand != 0)
                        {
                            ResendCommand();
                            continue;
                        }
                    }

                    switch (updateDisplayStates)
                    {
                        case UpdateDisplayStates.SetDisplayInUpdateModus:
                            ResetResendCounter();
                            updateDisplayStates = UpdateDisplayStates.CheckIfBatteryIsDetected;
                            ReadMemory(_deviceAdresses.RAM.MainStatusRegister1, 2, MemoryType.RAM);
                            break;

                        case UpdateDisplayStates.CheckIfBatteryIsDetected:
                            if ((_readBuffer[0] & ChargerBatteryIsDetectedBit) != 0)
                            {
                                _presenter.AddDetailsText("Please disconnect battery before update");
                                UpdateError("Please disconnect battery before update");
                                break;
                            }
                            if (--checkBatteryDetectedCounter == 1)
                            {
                                ReadMemory(_deviceAdresses.RAM.MainStatusRegister2, 2, MemoryType.RAM);
                            }
                            else
                            {
                                updateDisplayStates = UpdateDisplayStates.EnterProgrammingMode;
                                _commands.Display_EnterProgrammingMode();
                            }
                            break;

                        case UpdateDisplayStates.EnterProgrammingMode:
                            _presenter.AddDetailsText("Programming");
                            updateDisplayStates = UpdateDisplayStates.WriteFlashPage;
                            displayInProgrammingModus = true;
                            pageCounter = 0;
                            _commands.Display_WriteFlashPage(pageCounter, _updateFile.GetPage(pageCounter), _deviceAdresses.Flash.PageSize);
                            break;

                        case UpdateDisplayStates.WriteFlashPage:
                            _presenter.ActualProgressValue++;
                            if (++pageCounter >= _updateFile.PageCount)
                            {
                                updateDisplayStates = UpdateDisplayStates.EnterNormalMode;
                                _commands.Display_EnterNormalBootloaderMode();
                            }
                            else
                            {
                                _commands.Display_WriteFlashPage(pageCounter, _updateFile.GetPage(pageCounter), _deviceAdresses.Flash.PageSize);
                            }
                            break;

                        case UpdateDisplayStates.EnterNormalMode:
                            updateDisplayStates = UpdateDisplayStates.ExitBootloader;
                            _commands.Display_ExitBootloader();
                            break;

                        case UpdateDisplayStates.ExitBootloader:
                            displayInProgrammingModus = false;
                            updateDisplayStates = UpdateDisplayStates.SetModusToIdle;
                            _commands.Charger_ChangeMode(ChargerStateIdle);
                            break;

                        case UpdateDisplayStates.SetModusToIdle:
                            _updateSyncEvents.ExitThreadEvent.Set();
                            break;

                        case UpdateDisplayStates.EnterNormalModeAfterError:
                            updateDisplayStates = UpdateDisplayStates.ExitBootloaderAfterError;
                            _commands.Display_ExitBootloader();
                            break;

                        case UpdateDisplayStates.ExitBootloaderAfterError:
                            _presenter.AddDetailsText("Update failed. Device not responding.\n      Make sure that the device is properly connected");
                            UpdateError("Update failed");
                            displayInProgrammingModus = false;
                            break;

                        default:
                            break;
                    }
                }
            }

            if (_updateSuccessfull)
            {
                _deviceUpdated = true;
                _presenter.StatusText = "Update successful";
                _presenter.ShowMessageBox("Update successful", false);
                _presenter.ClearDetailsText();
            }
            Update = false;
            SetNoDeviceDetected();
            _connectionTimer.Start();
        }

        #endregion update
        #region helper

        /// <summary>
        /// Starts a read of length bytes at address; MemoryDataReceived requests the following
        /// words and sets WakeUpEvent when it is done. Odd lengths round up to whole words: 21
        /// bytes take 11 replies and store 22 bytes.
        /// </summary>
        private void ReadMemory(ushort address, ushort length, MemoryType type)
        {
            _readAddress = address;
            // The end address wraps in ushort arithmetic if address plus length exceeds 0xFFFF.
            _readAddressEnd = (ushort)(_readAddress + length);
            _readBufferIndex = 0;
            switch (type)
            {
                case MemoryType.RAM:
                    _commands.Charger_ReadRAM(_readAddress);
                    break;

                case MemoryType.EEPROM:
                    _commands.Charger_ReadEEPROM(_readAddress);
                    break;

                case MemoryType.Flash:
                    _commands.Charger_ReadFlash(_readAddress);
                    break;
            }
        }

        /// <summary>
        /// Fills the shared address set for one processor layout. The EEPROM copies follow the
        /// first empty address: on ATmega16 the page copy is 0x100 to 0x17F and the version, block
        /// bytes and setup number start at 0x180, 0x183 and 0x185; on AT90Can32 the page copy is
        /// 0x200 to 0x2FF and the fields start at 0x300, 0x303 and 0x305.
        /// </summary>
        private void SetDeviceAdresses(ProzessorType prozessor)
        {
            _deviceAdresses.ProzessorType = prozessor;
            switch (prozessor)
            {
                case ProzessorType.ATmega16:
                    //Flash
                    _deviceAdresses.Flash.BlockCustomerAndName = (ushort)ATmega16FlashAdr.BlockCustomerAndName;
                    _deviceAdresses.Flash.DeviceArticleNumber = (ushort)ATmega16FlashAdr.DeviceArticleNumber;
                    _deviceAdresses.Flash.DeviceSerialNumber = (ushort)ATmega16FlashAdr.DeviceSerialNumber;
                    _deviceAdresses.Flash.FirmwareVersion = (ushort)ATmega16FlashAdr.FirmwareVersion;
                    _deviceAdresses.Flash.LastPage = (ushort)ATmega16FlashAdr.LastPage;
                    _deviceAdresses.Flash.PreLastPage = (ushort)ATmega16FlashAdr.PreLastPage;
                    _deviceAdresses.Flash.SetupArticleNumber = (ushort)ATmega16FlashAdr.SetupArticleNumber;
                    _deviceAdresses.Flash.PageSize = (ushort)ATmega16FlashAdr.PageSize;
                    //EEPROM
                    _deviceAdresses.EEPROM.FirstEmptyAdress = (ushort)ATmega16EEPROMAdr.FirstEmptyAdr;
                    _deviceAdresses.EEPROM.FirmwareVersion = (ushort)(ATmega16EEPROMAdr.FirstEmptyAdr + (ushort)ATmega16FlashAdr.PageSize);
                    _deviceAdresses.EEPROM.BlockCustomerAndName = (ushort)(_deviceAdresses.EEPROM.FirmwareVersion + DataLength.FirmwareVersionLength);
                    _deviceAdresses.EEPROM.SetupArticleNumber = (ushort)(_deviceAdresses.EEPROM.BlockCustomerAndName + DataLength.BlockCustomerAndNameLength);
                    _deviceAdresses.EEPROM.DeviceArticleNumber = 0x136;
                    _deviceAdresses.EEPROM.DeviceSerialNumber = 0x126;
                    //RAM
                    _deviceAdresses.RAM.DeviceMode = (ushort)ATmega16RAMAdr.DeviceMode;
                    _deviceAdresses.RAM.MainControlRegister = (ushort)ATmega16RAMAdr.MainControlRegister;
                    _deviceAdresses.RAM.MainStatusRegister1 = (ushort)ATmega16RAMAdr.MainStatusRegister;
                    // This layout has one status address and one voltage address, so both register
                    // fields of each pair get the same value.
                    _deviceAdresses.RAM.MainStatusRegister2 = (ushort)ATmega16RAMAdr.MainStatusRegister;
                    _deviceAdresses.RAM.VoltageBattery1 = (ushort)ATmega16RAMAdr.VoltageBattery;
                    _deviceAdresses.RAM.VoltageBattery2 = (ushort)ATmega16RAMAdr.VoltageBattery;
                    //Fusebits
                    _deviceAdresses.Lockbits = 0xFC;
                    _deviceAdresses.Fusebits.High = 0xD1;
                    _deviceAdresses.Fusebits.Low = 0x84;
                    _deviceAdresses.Fusebits.Extended = 0xFF;
                    break;

                case ProzessorType.AT90Can32:
                    //Flash
                    _deviceAdresses.Flash.BlockCustomerAndName = (ushort)AT90Can32FlashAdr.BlockCustomerAndName;
                    _deviceAdresses.Flash.DeviceArticleNumber = (ushort)AT90Can32FlashAdr.DeviceArticleNumber;
                    _deviceAdresses.Flash.DeviceSerialNumber = (ushort)AT90Can32FlashAdr.DeviceSerialNumber;
                    _deviceAdresses.Flash.FirmwareVersion = (ushort)AT90Can32FlashAdr.FirmwareVersion;
                    _deviceAdresses.Flash.LastPage = (ushort)AT90Can32FlashAdr.LastPage;
                    _deviceAdresses.Flash.PreLastPage = (ushort)AT90Can32FlashAdr.PreLastPage;
                    _deviceAdresses.Flash.SetupArticleNumber = (ushort)AT90Can32FlashAdr.SetupArticleNumber;
                    _deviceAdresses.Flash.PageSize = (ushort)AT90Can32FlashAdr.PageSize;
                    //EEPROM
                    _deviceAdresses.EEPROM.FirstEmptyAdress = (ushort)AT90Can32EEPROMAdr.FirstEmptyAdr;
                    _deviceAdresses.EEPROM.FirmwareVersion = (ushort)(AT90Can32EEPROMAdr.FirstEmptyAdr + (ushort)AT90Can32FlashAdr.PageSize);
                    _deviceAdresses.EEPROM.BlockCustomerAndName = (ushort)(_deviceAdresses.EEPROM.FirmwareVersion + DataLength.FirmwareVersionLength);
                    _deviceAdresses.EEPROM.SetupArticleNumber = (ushort)(_deviceAdresses.EEPROM.BlockCustomerAndName + DataLength.BlockCustomerAndNameLength);
                    _deviceAdresses.EEPROM.DeviceArticleNumber = 0x236;
                    _deviceAdresses.EEPROM.DeviceSerialNumber = 0x226;
                    //RAM
                    _deviceAdresses.RAM.DeviceMode = (ushort)AT90Can32RAMAdr.DeviceMode;
                    _deviceAdresses.RAM.MainControlRegister = (ushort)AT90Can32RAMAdr.MainControlRegister;
                    _deviceAdresses.RAM.MainStatusRegister1 = (ushort)AT90Can32RAMAdr.MainStatusRegister1;
                    _deviceAdresses.RAM.MainStatusRegister2 = (ushort)AT90Can32RAMAdr.MainStatusRegister2;
                    _deviceAdresses.RAM.VoltageBattery1 = (ushort)AT90Can32RAMAdr.VoltageBattery1;
                    _deviceAdresses.RAM.VoltageBattery2 = (ushort)AT90Can32RAMAdr.VoltageBattery2;
                    //Fusebits
                    _deviceAdresses.Lockbits = 0xFC;
                    _deviceAdresses.Fusebits.High = 0xD1;
                    _deviceAdresses.Fusebits.Low = 0x4F;
                    _deviceAdresses.Fusebits.Extended = 0xFD;
                    break;
            }
        }

        /// <summary>
        /// Post-decrement: with 40 left the test passes 40 times, each time sleeping
        /// ResendValueDuringDeviceCheck milliseconds before SendLastPacket. The 41st call sets
        /// _resendError, refills the budget and wakes the worker to handle it.
        /// </summary>
        private void ResendCommand()
        {
            if (_resendCounter-- > 0)
            {
                Thread.Sleep(ResendValueDuringDeviceCheck);
                _commands.SendLastPacket();
            }
            else
            {
                _resendError = true;
                ResetResendCounter();
                _updateSyncEvents.WakeUpEvent.Set();
            }
        }

        /// <summary>
        /// Marks the run as failed, turns the progress bar red and ends the worker loop; the
        /// callers shown write their details text first, and the worker's tail resets the window.
        /// </summary>
        private void UpdateError(string errorMsg)
        {
            _deviceUpdated = false;
            _updateSuccessfull = false;
            _presenter.ProgressBarColour = Brushes.DarkRed;
            _presenter.ShowDetails();
            _presenter.StatusText = "Update failed";
            _presenter.ShowMessageBox(errorMsg, true);
            _updateSyncEvents.ExitThreadEvent.Set();
        }

        /// <summary>
        /// Accepts only "d,ddd,ddd" or "d,ddd,ddd,ddd": "4,001,660" passes, while "4001660" and
        /// "4,001,66" fail.
        /// </summary>
        private bool IsArticleNumberValid(string number)
        {
            if (String.IsNullOrEmpty(number))
                return false;

            Regex regex1 = new Regex("^[0-9][,][0-9]{3}[,][0-9]{3}$");
            if (regex1.IsMatch(number))
                return true;

            Regex regex2 = new Regex("^[0-9][,][0-9]{3}[,][0-9]{3}[,][0-9]{3}$");
            if (regex2.IsMatch(number))
                return true;

            return false;
        }

        /// <summary>
        /// Clears the device fields and disables updating; with _deviceDetected false, the next
        /// poll reply starts a new CheckDevice.
        /// </summary>
        private void SetNoDeviceDetected()
        {
            _deviceDetected = false;
            _presenter.FirmwareVersionCharger = "";
            _presenter.SerialNumberCharger = "";
            _presenter.ArticleNumberCharger = "";
            _presenter.DeviceNameCharger = "";
            _presenter.FirmwareVersionUpdateFile = "";
            _presenter.CanUpdate = false;
        }

        #region check firmware version

        private bool IsFirmwareVersionGreater(string firmwareVersionUpdate, string firmwareVersionDevice)
        {
            int major = 0, minor = 0, build = 0;
            int majorUpdate = 0, minorUpdate = 0, buildUpdate = 0;

            if (_checkVersionEnabled == false)
                return true;

            if (string.IsNullOrEmpty(firmwareVersionUpdate))
                return false;
            if (string.IsNullOrEmpty(firmwareVersionDevice))
                return false;

            int mul = 1;
            int counter = 0;

            int stringLength = firmwareVersionUpdate.Length;
            while (stringLength > 0)
            {
                stringLength--;
                if (firmwareVersionUpdate[stringLength] == '.' || firmwareVersionUpdate[stringLength] > '9' || firmwareVersionUpdate[stringLength] < '0')
                {
                    mul = 1;
                    counter++;
                }
                else
                {
                    switch (counter)
                    {
                        case 0:
                            buildUpdate += (firmwareVersionUpdate[stringLength] - '0') * mul;
                            break;

                        case 1:
                            minorUpdate += (firmwareVersionUpdate[stringLength] - '0') * mul;
                            break;

                        case 2:
                            majorUpdate += (firmwareVersionUpdate[stringLength] - '0') * mul;
                            break;
                    }
                    mul *= 10;
                }
            }

            mul = 1;
            counter = 0;

            stringLength = firmwareVersionDevice.Length;
            while (stringLength > 0)
            {
                stringLength--;
                if (firmwareVersionDevice[stringLength] == '.' || firmwareVersionDevice[stringLength] > '9' || firmwareVersionDevice[stringLength] < '0')
                {
                    mul = 1;
                    counter++;
                }
                else
                {
                    switch (counter)
                    {
                        case 0:
                            build += (firmwareVersionDevice[stringLength] - '0') * mul;
                            break;

                        case 1:
                            minor += (firmwareVersionDevice[stringLength] - '0') * mul;
                            break;

                        case 2:
                            major += (firmwareVersionDevice[stringLength] - '0') * mul;
                            break;
                    }
                    mul *= 10;
                }
            }

            // Compares major, then minor, then build; equal versions give false.
            if (majorUpdate > major)
                return true;
            if (minorUpdate > minor && majorUpdate == major)
                return true;
            if (buildUpdate > build && majorUpdate == major && minorUpdate == minor)
                return true;

            return false;
        }
        #endregion check firmware version

        /// <summary>
        /// Maps block name and customer bytes to a setup number for the two names handled; any
        /// other pair returns an empty string, which IsArticleNumberValid rejects.
        /// </summary>
        private string GetSetupNumberFromBlockNameAndCostumer(byte customer, byte name)
        {
            string number = "";

            switch (name)
            {
                case 0x0A:  //SEL1
                    switch (customer)
                    {
                        case 0x01:
                            number = "4,001,660";
                            break;
                        case 0x07:
                            number = "4,001,694";
                            break;
                        case 0x04:
                            number = "4,001,683";
                            break;
                    }
                    break;
                case 0x0B:  //SEL2
                    switch (customer)
                    {
                        case 0x01:
                            number = "4,001,668";
                            break;
                        case 0x07:
                            number = "4,001,662";
                            break;
                    }
                    break;
            }
            return number;
        }

        /// <summary>
        /// Adds the first length bytes into a ushort that wraps modulo 65536; for example, bytes
        /// 0xFF and 0x02 give 0x0101. Throws for a null buffer or one shorter than length.
        /// </summary>
        private ushort CalcChecksum(byte[] buffer, int length)
        {
            if (buffer == null)
                throw (new ArgumentNullException());
            if (buffer.Length < length)
                throw (new ArgumentException());

            ushort result = 0;
            for (int i = 0; i < length; i++)
            {
                result += buffer[i];
            }

            return result;
        }

        /// <summary>
        /// Sets the maximum to the number of progress steps the workers take: one per charger page
        /// (rounded up); for a programmed flash, one per saved page byte plus 21 for the settings
        /// block; and one per display page. Example: a 10,000-byte charger image with 128-byte
        /// pages gives 78 + 1 = 79 steps, plus 128 and 21, so 228 in total.
        /// </summary>
        private void SetProgressBarValue()
        {
            _presenter.ActualProgressValue = 0;
            _presenter.MaxProgressValue = 0;
            if (_flashIsEmpty || IsFirmwareVersionGreater(_updateFileData.ChargerData.FirmwareVersion, _firmwareVersionCharger))
            {
                uint chargerDataDivision = _updateFileData.ChargerData.PageSize;

                // A zero page size returns early and leaves the maximum as computed so far.
                if (chargerDataDivision == 0)
                    return;

                _presenter.MaxProgressValue += (int)(_updateFileData.ChargerData.FirmwareFileSize / chargerDataDivision);

                if (_updateFileData.ChargerData.FirmwareFileSize % chargerDataDivision != 0)
                    _presenter.MaxProgressValue += 1;
                if (_flashIsEmpty == false)
                {
                    _presenter.MaxProgressValue += (int)_updateFileData.ChargerData.PageSize;
                    _presenter.MaxProgressValue += 21;
                }
            }
            if (_displayDetected && IsFirmwareVersionGreater(_updateFileData.DisplayData.FirmwareVersion, _firmwareVersionDisplay))
            {
                uint displayDataDivision = _updateFileData.DisplayData.PageSize;

                if (displayDataDivision == 0)
                    return;

                _presenter.MaxProgressValue += (int)(_updateFileData.DisplayData.FirmwareFileSize / displayDataDivision);

                if (_updateFileData.DisplayData.FirmwareFileSize % displayDataDivision != 0)
                    _presenter.MaxProgressValue += 1;
            }
        }

        /// <summary>
        /// Called after each successful reply, so the budgets apply to one command, not to a whole
        /// run.
        /// </summary>
        private void ResetResendCounter()
        {
            _resendCounter = _actualResendValue;
            _resendCounterTimeout = ResendValueTimeout;
        }

        /// <summary>
        /// Shows the detected data and decides CanUpdate. A table entry whose display start address
        /// is 0 expects no display, so a display that is present is reported as a mismatch; any
        /// other entry requires a display. The charger qualifies when its flash is empty or the
        /// file version is newer. The display qualifies when its file version is newer, or always
        /// right after a charger update with version checks off.
        /// </summary>
        private void EnableUpdateIfValidAndNeccessary()
        {
            _presenter.CanUpdate = false;
            _presenter.DeviceNameCharger = "Unknown device";
            _presenter.ArticleNumberCharger = _deviceArticleNumberCharger;
            _presenter.SerialNumberCharger = _serialNumberCharger;
            _presenter.FirmwareVersionCharger = _firmwareVersionCharger;
            // From here on, display firmware is looked up with the charger's setup number.
            _setupArticleNumberDisplay = _setupArticleNumberCharger;

            _presenter.AddDetailsText(string.Format("Hardware with V {0} detected.", _hwVersion));
            // Null means the file has no entry for this setup number and hardware version.
            _updateFileData = _updateFile.GetDeviceData(_setupArticleNumberCharger, _hwVersion);

            if (_updateFileData == null)
            {
                _presenter.AddDetailsText("Device not supported.\nPlease download the latest firmware file");
                _presenter.ShowMessageBox("Device not supported", true);
            }
            else
            {
                _presenter.DeviceNameCharger = _updateFileData.DeviceName;
                _presenter.FirmwareVersionUpdateFile = _updateFileData.ChargerData.FirmwareVersion;
                if (_updateFileData.DisplayData.FirmwareStartAdress == 0)
                {
                    if(_displayDetected)
                    {
                        _presenter.AddDetailsText("Display missmatches the device setup number.\nPlease contact the technical support");
                        _presenter.ShowMessageBox("Display missmatches the device setup number", true);
                    }
                    else if (_flashIsEmpty || IsFirmwareVersionGreater(_updateFileData.ChargerData.FirmwareVersion, _firmwareVersionCharger))
                    {
                        _presenter.CanUpdate = true;
                        _presenter.AddDetailsText("Found firmware update to version " + _updateFileData.ChargerData.FirmwareVersion);
                    }
                    else
                    {
                        _presenter.AddDetailsText("Device is up to date");
                        _presenter.StatusText = "Device is up to date";
                        _presenter.ShowMessageBox("Device is up to date", false);
                    }
                }
                else
                {
                    if (_displayDetected == false)
                    {
                        _presenter.AddDetailsText("No display detected.\nMake sure that display is properly connected");
                        _presenter.ShowMessageBox("No display detected", true);
                    }
                    else
                    {
                        if (_flashIsEmpty || IsFirmwareVersionGreater(_updateFileData.ChargerData.FirmwareVersion, _firmwareVersionCharger))
                        {
                            _presenter.CanUpdate = true;
                            _presenter.AddDetailsText("Found firmware update to version " + _updateFileData.ChargerData.FirmwareVersion);
                        }
                        if ((_deviceUpdated && _checkVersionEnabled == false) || (!_deviceUpdated && IsFirmwareVersionGreater(_updateFileData.DisplayData.FirmwareVersion, _firmwareVersionDisplay)))
                        {
                            _presenter.CanUpdate = true;
                            _presenter.AddDetailsText("Found display firmware update to version " + _updateFileData.DisplayData.FirmwareVersion);
                        }
                        if (_presenter.CanUpdate == false)
                        {
                            _presenter.AddDetailsText("Device is up to date");
                            _presenter.StatusText = "Device is up to date";
                            _presenter.ShowMessageBox("Device is up to date", false);
                        }
                    }
                }
            }
            _presenter.DeviceVisability = Visibility.Visible;
        }

        #endregion helper
        #region enums and structs

        #region enums
        /// <summary>
        /// Selects which read command ReadMemory and MemoryDataReceived send.
        /// </summary>
        private enum MemoryType : byte
        {
            RAM,
            EEPROM,
            Flash,
        }

        /// <summary>
        /// Field lengths in bytes; the 3-, 2- and 16-byte fields together make up the 21-byte block
        /// saved to EEPROM.
        /// </summary>
        private enum DataLength : ushort
        {
            FirmwareVersionLength = 3,
            BlockCustomerAndNameLength = 2,
            SetupArticleNumberLength = 16,
            DeviceSerialNumberLength = 16,
            DeviceArticleNumberLength = 16,
            HwVersion = 6,
        }

        public enum BlockCostumer : byte
        {
            Torvavel = 0x01,
            Ruw,
            Calsafen,
            Hawker,
            Ralneren,
            Weltarix,
            Banner,
            Avl,
            Lorrato,
            Vw,
            Tordetro,
        }

        public enum BlockName : byte
        {
            Mtbf = 0x00,
            Sel1 = 0x0A,
            Sel2 = 0x0B,
            Acc1 = 0x14,
            Acc2 = 0x15,
            Lit1 = 0x1E,
        }

        /// <summary>
        /// Fixed EEPROM location of the hardware article number in both layouts: address 0x10,
        /// length 0x10 (16 bytes).
        /// </summary>
        private enum EEPROMAdr : ushort
        {
            HardwareArticleNr = 0x10,
            HardwareArticleNrLength = 0x10,
        }

        /// <summary>
        /// Start of the EEPROM area that holds the saved last flash page and the settings block
        /// after it.
        /// </summary>
        private enum ATmega16EEPROMAdr : ushort
        {
            FirstEmptyAdr = 0x100
        }
        private enum AT90Can32EEPROMAdr : ushort
        {
            FirstEmptyAdr = 0x200
        }
        private enum ATmega16RAMAdr : ushort
        {
            MainControlRegister = 0xD0,
            MainStatusRegister = 0xD1,
            VoltageBattery = 0xB4,
            DeviceMode = 0xD5,
        }

        private enum AT90Can32RAMAdr : ushort
        {
            MainControlRegister = 0x1D0,
            MainStatusRegister1 = 0x1D1,
            MainStatusRegister2 = 0x1D9,
            VoltageBattery1 = 0x1B4,
            VoltageBattery2 = 0x1BE,
            DeviceMode = 0x1D5,
        }

        /// <summary>
        /// The version, block and setup fields lie in the pre-last page and the serial and article
        /// numbers in the last page, so those two numbers survive an update through the saved copy
        /// of the last page.
        /// </summary>
        private enum ATmega16FlashAdr : ushort
        {
            PageSize = 128,
            PreLastPage = 0x3F00,
            FirmwareVersion = 0x3F00,
            BlockCustomerAndName = 0x3F05,
            SetupArticleNumber = 0x3F30,
            LastPage = 0x3F80,
            DeviceSerialNumber = 0x3FA6,
            DeviceArticleNumber = 0x3FB6,
        }
        private enum AT90Can32FlashAdr : ushort
        {
            PageSize = 256,
            PreLastPage = 0x7E00,
            FirmwareVersion = 0x7E00,
            BlockCustomerAndName = 0x7E05,
            SetupArticleNumber = 0x7E30,
            LastPage = 0x7F00,
            DeviceSerialNumber = 0x7F26,
            DeviceArticleNumber = 0x7F36,
        }

        private enum ProzessorType : byte
        {
            ATmega16,
            AT90Can32,
        }

        /// <summary>
        /// States of CheckDevice. Only the current value of the state variable matters, not the
        /// order of the members here.
        /// </summary>
        private enum CheckDeviceStates
        {
            SetDisplayInNormalMode,
            ExitDisplayFromBootloader,
            SetChargerInProgrammingMode,
            LoadLastFlashPage,
            ReadHardwareSerialNumberFromCharger,
            LeaveChargerProgrammingMode,
            LeaveChargerProgrammingModeAfterError,
            ReadFirmwareVersionFromCharger,
            ReadSetupArticleNumberFromCharger,
            ReadBlockNameAndCustomerFromCharger,
            ReadDeviceArticlNumberFromCharger,
            ReadDeviceSerialNumberFromCharger,
            SetDisplayInUpdateModus,
            ReadDisplayConfigInfo,
            ReadDisplaySoftwareInfo,
            ReadHardwareVersion,
            ExitDisplayFromBootloaderAtEnd
        }

        private enum UpdateChargerStates
        {
            SetDisplayInUpdateModus,
            CheckIfBatteryIsDetected,
            LoadLastFlashPage,
            LoadLastFlashPageFromEEPROM,
            SaveLastFlashPageToEEPROM,
            VerifyLastPageInEEPROM,
            SaveSetupNumberAndFirmwareVersionToEEPROM,
            VerifySetupNumberAndFirmwareVersionInEEPROM,
            EnterProgrammingMode,
            EraseDevice,
            WriteFlashPages,
            WriteLastFlashPage,
            LeaveProgrammingMode,
            LeaveProgrammingModeAfterError,
            CheckFusebits,
            SetLockbits,
            SetModusToIdle,
        }

        private enum UpdateDisplayStates
        {
            SetDisplayInUpdateModus,
            CheckIfBatteryIsDetected,
            EnterProgrammingMode,
            WriteFlashPage,
            EnterNormalMode,
            EnterNormalModeAfterError,
            ExitBootloader,
            ExitBootloaderAfterError,
            SetModusToIdle,
        }
        #endregion enums

        #region structs

        /// <summary>
        /// These structs are fields of DeviceAdresses, so their members can be assigned in place;
        /// if they were properties, they would return copies and such assignments would not
        /// compile.
        /// </summary>
        protected struct DeviceAdressesFlash
        {
            public ushort PreLastPage;
            public ushort LastPage;
            public ushort FirmwareVersion;
            public ushort BlockCustomerAndName;
            public ushort SetupArticleNumber;
            public ushort DeviceSerialNumber;
            public ushort DeviceArticleNumber;
            public ushort PageSize;
            public ushort PageAmount;
        }

        protected struct DeviceAdressesEEPROM
        {
            public ushort FirstEmptyAdress;
            public ushort FirmwareVersion;
            public ushort BlockCustomerAndName;
            public ushort SetupArticleNumber;
            public ushort DeviceSerialNumber;
            public ushort DeviceArticleNumber;
        }

        protected struct DeviceAdressesRAM
        {
            public ushort MainControlRegister;
            public ushort MainStatusRegister1;
            public ushort MainStatusRegister2;
            public ushort VoltageBattery1;
            public ushort VoltageBattery2;
            public ushort DeviceMode;
        }

        protected struct DeviceFusebits
        {
            public byte High;
            public byte Low;
            public byte Extended;
        }

        /// <summary>
        /// One mutable instance shared by every worker; SetDeviceAdresses and the update threads
        /// write to it.
        /// </summary>
        private class DeviceAdresses
        {
            public DeviceAdressesFlash Flash;
            public DeviceAdressesRAM RAM;
            public DeviceAdressesEEPROM EEPROM;
            public DeviceFusebits Fusebits;
            public byte Lockbits;
            public ProzessorType ProzessorType;

            public DeviceAdresses()
            {
            }
        }
        #endregion structs
        #endregion enums and structs
    }
}

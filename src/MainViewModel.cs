using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;

namespace SerialBridgeSniffer
{
    /// <summary>
    /// UI view-model. Hot path is NEVER done on the UI thread.
    /// We group/buffer on the bridge thread, then marshal only *display* updates and optional file logging to a writer thread.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        // --- UI dispatcher drain timer (never use Dispatcher.Invoke/Post from your hot path) ---
        private readonly DispatcherTimer _uiDrainTimer;
        /// <summary>
        /// Both timers run on the UI thread for the whole life of the view model, whether or not a
        /// bridge is running.
        /// </summary>
        private readonly DispatcherTimer _groupFlushTimer;

        // --- Bridge / session state ---
        private SerialBridge? _bridge;
        private bool _isRunning;

        // --- File logging (off UI thread) ---
        private CancellationTokenSource? _fileLogCts;
        private Task? _fileLogTask;

        // ---------------------------
        // Grouping definition
        // ---------------------------
        // Each TX/RX "block" is a single row: written on gap timeout or direction switch.
        // Writes that happen back-to-back with no idle gap are coalesced accurately.
        private GroupState? _group;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ICommand RefreshPortsCommand { get; }
        public ICommand StartCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand ClearLogCommand { get; }
        public ICommand SaveProfileCommand { get; }
        public ICommand LoadProfileCommand { get; }

        public ObservableCollection<string> AvailablePorts { get; } = new();

        public ObservableCollection<TrafficEntry> Entries { get; } = new();

        public ObservableCollection<Parity> ParityOptions { get; } = new(Enum.GetValues<Parity>());
        public ObservableCollection<StopBits> StopBitsOptions { get; } = new(Enum.GetValues<StopBits>());
        public ObservableCollection<Handshake> HandshakeOptions { get; } = new(Enum.GetValues<Handshake>());

        /// <summary>
        /// Filled from the bridge thread and the UI thread, but emptied only by DrainPendingUi on
        /// the dispatcher, so Entries is only touched on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<TrafficEntry> _pendingUiEntries = new();

        // For accurate timing in grouped rows: measured between grouped blocks (start-to-start)
        private DateTimeOffset _lastDisplayedTs = DateTimeOffset.MinValue;

        // Writer thread pipeline (non-blocking file IO)
        private readonly Channel<string> _fileLogChannel =
            Channel.CreateUnbounded<string>(new UnboundedChannelOptions
            {
                SingleReader = true,
                // The bridge thread and the UI thread both queue lines.
                SingleWriter = false
            });

        private string _activeLogPath = "";

        // Coordinate start/stop so we never overlap writer tasks
        private readonly object _fileLogLock = new();
        private readonly object _groupLock = new();
        /// <summary>
        /// With a 20 ms gap and a 25 ms flush tick, a block closes roughly 20 to 45 ms after its
        /// last byte. A chunk arriving inside that window joins the same row.
        /// </summary>
        private readonly int _groupGapMs = 20;

        public MainViewModel()
        {
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            StartCommand = new RelayCommand(Start, () => CanStart);
            StopCommand = new RelayCommand(Stop, () => CanStop);

            ClearLogCommand = new RelayCommand(ClearLog);
            SaveProfileCommand = new RelayCommand(SaveProfile);
            LoadProfileCommand = new RelayCommand(LoadProfile);

            _uiDrainTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _uiDrainTimer.Tick += (_, _) => DrainPendingUi();
            _uiDrainTimer.Start();

            _groupFlushTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(25)
            };
            _groupFlushTimer.Tick += (_, _) => FlushGroupIfIdle();
            _groupFlushTimer.Start();

            // Ports are listed before the last profile loads, so the profile's saved PortA and
            // PortB replace the defaults RefreshPorts picked.
            RefreshPorts();
            AutoLoadLastProfile();
            UpdateButtons();
        }

        /// <summary>
        /// Bridge TAP callback runs on the bridge thread.
        /// It groups bytes but does not flush the grouped block until a gap (or direction switch).
        /// </summary>
        private void BridgeOnTraffic(string direction, byte[] buffer, int length, DateTimeOffset ts)
        {
            // An empty read starts no block and leaves LastTs alone, so it cannot hold an idle
            // block open.
            if (length <= 0) return;

            // Avoid capturing the bridge's buffer (which may be reused/overwritten).
            var chunk = new byte[length];
            Buffer.BlockCopy(buffer, 0, chunk, 0, length);

            // Taken on the bridge thread while both UI timers and StopInternalAsync take it on
            // other threads; _group is only read or replaced under this lock.
            lock (_groupLock)
            {
                if (_group is null)
                {
                    _group = new GroupState(direction, ts, ts);
                }
                else if (!string.Equals(_group.Direction, direction, StringComparison.OrdinalIgnoreCase))
                {
                    // direction switch: flush previous then start a new block
                    FlushGroupLocked();
                    _group = new GroupState(direction, ts, ts);
                }
                else
                {
                    // Only LastTs moves within a block; StartTs stays at the first chunk, which is
                    // the time shown on the row and used for the gap between rows.
                    _group.LastTs = ts;
                }

                _group.Append(chunk);
            }
        }

        /// <summary>
        /// Operational/status lines from the bridge.
        /// These are not "traffic blocks". They remain immediate.
        /// </summary>
        private void BridgeOnLogLine(string line)
        {
            // Status lines skip grouping, so one can be queued ahead of a TX/RX block that started
            // earlier but has not closed yet.
            var now = DateTimeOffset.Now;

            // The hex column carries the status text, and length counts characters rather than
            // bytes. These rows never update _lastDisplayedTs, so TX/RX gaps are measured across
            // them.
            var entry = new TrafficEntry(
                timestamp: now,
                direction: "SYS",
                length: line.Length,
                hex: line,   // status payload
                ascii: "",
                deltaMs: 0d);

            EnqueueDisplayedEntry(entry, FormatSysLogLine(now, line));
        }

        // -----------------------
        // UI-bound properties
        // -----------------------

        private string _portA = "";
        private string _portB = "";
        private int _baud = 9600;
        private int _dataBits = 8;
        private Parity _parity = Parity.None;
        private StopBits _stopBits = StopBits.One;
        private Handshake _handshake = Handshake.None;
        private bool _dtrEnable = false;
        private bool _rtsEnable = false;

        private int _readTimeoutMs = 500;
        private int _writeTimeoutMs = 500;
        private int _readBufferSize = 4096;

        private bool _flushEachWrite = false;

        private bool _logToFile = true;
        private string _logPath = "serial-bridge.log";

        private bool _captureRaw = false;
        private string _captureFolder = "";

        private int _maxUiRows = 5000;

        private bool _autoScroll = true;
        private bool _pauseDisplay = false;

        private string _statusText = "Stopped";

        public string PortA
        {
            get => _portA;
            set { _portA = value; OnPropertyChanged(); UpdateButtons(); }
        }

        public string PortB
        {
            get => _portB;
            set { _portB = value; OnPropertyChanged(); UpdateButtons(); }
        }

        public int Baud
        {
            get => _baud;
            set { _baud = value; OnPropertyChanged(); }
        }

        public int DataBits
        {
            get => _dataBits;
            set { _dataBits = value; OnPropertyChanged(); }
        }

        public Parity Parity
        {
            get => _parity;
            set { _parity = value; OnPropertyChanged(); }
        }

        public StopBits StopBits
        {
            get => _stopBits;
            set { _stopBits = value; OnPropertyChanged(); }
        }

        public Handshake Handshake
        {
            get => _handshake;
            set { _handshake = value; OnPropertyChanged(); }
        }

        public bool DtrEnable
        {
            get => _dtrEnable;
            set { _dtrEnable = value; OnPropertyChanged(); }
        }

        public bool RtsEnable
        {
            get => _rtsEnable;
            set { _rtsEnable = value; OnPropertyChanged(); }
        }

        public int ReadTimeoutMs
        {
            get => _readTimeoutMs;
            set { _readTimeoutMs = value; OnPropertyChanged(); }
        }

        public int WriteTimeoutMs
        {
            get => _writeTimeoutMs;
            set { _writeTimeoutMs = value; OnPropertyChanged(); }
        }

        public int ReadBufferSize
        {
            get => _readBufferSize;
            set { _readBufferSize = value; OnPropertyChanged(); }
        }

        public bool FlushEachWrite
        {
            get => _flushEachWrite;
            set { _flushEachWrite = value; OnPropertyChanged(); }
        }

        public bool LogToFile
        {
            get => _logToFile;
            set { _logToFile = value; OnPropertyChanged(); }
        }

        public string LogPath
        {
            get => _logPath;
            set { _logPath = value; OnPropertyChanged(); }
        }

        public bool CaptureRaw
        {
            get => _captureRaw;
            set { _captureRaw = value; OnPropertyChanged(); }
        }

        public string CaptureFolder
        {
            get => _captureFolder;
            set { _captureFolder = value; OnPropertyChanged(); }
        }

        public int MaxUiRows
        {
            get => _maxUiRows;
            set { _maxUiRows = value; OnPropertyChanged(); }
        }

        public bool AutoScroll
        {
            get => _autoScroll;
            set { _autoScroll = value; OnPropertyChanged(); }
        }

        public bool PauseDisplay
        {
            get => _pauseDisplay;
            set
            {
                _pauseDisplay = value;
                OnPropertyChanged();
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set { _statusText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Port names compare case-insensitively, so "COM3" and "com3" count as the same port and
        /// block Start.
        /// </summary>
        public bool CanStart => !_isRunning &&
                                !string.IsNullOrWhiteSpace(PortA) &&
                                !string.IsNullOrWhiteSpace(PortB) &&
                                !string.Equals(PortA, PortB, StringComparison.OrdinalIgnoreCase);

        public bool CanStop => _isRunning;

        /// <summary>
        /// Ports list refresh is done on demand (not live).
        /// </summary>
        private void RefreshPorts()
        {
            // The sort is plain string order, so "COM10" comes before "COM2".
            var ports = SerialPort.GetPortNames()
                .OrderBy(p => p)
                .ToArray();

            AvailablePorts.Clear();
            foreach (var p in ports) AvailablePorts.Add(p);

            // Only empty selections are filled in. PortB is filled only when at least two ports
            // exist, so with one port Start stays disabled.
            if (string.IsNullOrWhiteSpace(PortA) && ports.Length > 0) PortA = ports[0];
            if (string.IsNullOrWhiteSpace(PortB) && ports.Length > 1) PortB = ports[1];

            UpdateButtons();
        }

        /// <summary>
        /// Clears the DISPLAY only; the file log is not touched.
        /// </summary>
        private void ClearLog()
        {
            Entries.Clear();
            // Resetting the timestamp makes the next row show 0 ms. The open block becomes that
            // row, so its file line is kept, and rows already queued still drain.
            _lastDisplayedTs = DateTimeOffset.MinValue;

            lock (_groupLock)
            {
                FlushGroupLocked();
                _group = null;
            }
        }

        private void Start()
        {
            if (!CanStart) return;

            var cfg = BuildConfigFromUi();

            try
            {
                // The file writer starts before the bridge so the START line is queued ahead of
                // any traffic line.
                if (cfg.LogToFile)
                {
                    EnsureFileLoggerStarted();
                    TryEnqueueFileLogLine(FormatSysLogLine(DateTimeOffset.Now, "START UI requested: " + PortA + " <-> " + PortB));
                }

                _bridge = new SerialBridge(cfg);
                _bridge.OnTraffic += BridgeOnTraffic;
                _bridge.OnLogLine += BridgeOnLogLine;
                _bridge.Start();

                _isRunning = true;
                StatusText = $"Running: {PortA} <-> {PortB}";
                UpdateButtons();
            }
            catch (Exception ex)
            {
                StatusText = $"Error starting: {ex.Message}";
                _isRunning = false;
                UpdateButtons();

                // Ensure clean shutdown if start partially succeeded
                try { _bridge?.Dispose(); } catch { }
                _bridge = null;
            }
        }

        private void Stop()
        {
            _ = StopInternalAsync();
        }

        private async Task StopInternalAsync()
        {
            // The bridge is taken and cleared before any await, so a second Stop sees null and
            // cannot stop or dispose the same bridge twice.
            var b = _bridge;
            _bridge = null;

            _isRunning = false;
            StatusText = "Stopping...";
            UpdateButtons();

            if (LogToFile)
            {
                TryEnqueueFileLogLine(FormatSysLogLine(DateTimeOffset.Now, "STOP UI requested"));
            }

            // Flush the final block so nothing gets stranded in the viewmodel.
            lock (_groupLock)
            {
                // The last block's line lands in the file between "STOP UI requested" and "STOP UI
                // complete".
                FlushGroupLocked();
                _group = null;
            }

            if (b != null)
            {
                try
                {
                    // Request shutdown. The rest of this method resumes on the UI thread, which the
                    // status and command updates below need.
                    await b.StopAsync();
                }
                catch
                {
                }

                try
                {
                    b.Dispose();
                }
                catch
                {
                }
            }

            StatusText = "Stopped";
            UpdateButtons();

            if (LogToFile)
            {
                TryEnqueueFileLogLine(FormatSysLogLine(DateTimeOffset.Now, "STOP UI complete"));
            }

            // Also when Write log was turned off during the session, so the file is closed.
            // Cancelling ends the writer, which first writes the lines still in the channel.
            await StopFileLoggerAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on the UI dispatcher thread via _groupFlushTimer.
        /// If PauseDisplay is true we DO NOT flush groups.
        /// Bridge continues running, and StopInternalAsync will still flush on stop.
        /// </summary>
        private void FlushGroupIfIdle()
        {
            // While paused the open block keeps growing, so after resume it can close as one large
            // row stamped with its pre-pause start.
            if (PauseDisplay)
                return;

            lock (_groupLock)
            {
                if (_group is null) return;

                // If we haven't seen traffic for gap ms, finalize this block.
                var now = DateTimeOffset.Now;
                // Example: last chunk at 100 ms, tick at 115 ms gives 15 ms and keeps the block;
                // the tick at 140 ms gives 40 ms and closes it.
                if ((now - _group.LastTs).TotalMilliseconds < _groupGapMs)
                    return;

                FlushGroupLocked();
                _group = null;
            }
        }

        /// <summary>
        /// Must be called while holding _groupLock.
        /// Converts the accumulated block into a single TrafficEntry display row.
        /// </summary>
        private void FlushGroupLocked()
        {
            if (_group is null) return;

            var g = _group;
            var bytes = g.ToArray();
            // A block with no bytes produces no row and no file line.
            if (bytes.Length == 0) return;

            var direction = MapDirectionToTxRx(g.Direction);
            string hex = BytesToHexSpaced(bytes);
            string ascii = BytesToAscii(bytes, bytes.Length);

            var ms = 0d;
            // MinValue marks "no block yet" after construction or ClearLog, so the first row shows
            // 0 ms.
            if (_lastDisplayedTs != DateTimeOffset.MinValue)
            {
                ms = (g.StartTs - _lastDisplayedTs).TotalMilliseconds;
                // Timestamps come from the wall clock, so a clock step back could give a negative
                // gap; it shows as 0.
                if (ms < 0) ms = 0;
            }

            // Gaps are start-to-start: a block starting at 160 ms after one that started at 100 ms
            // shows 60 ms, however long the first one ran.
            _lastDisplayedTs = g.StartTs;

            var entry = new TrafficEntry(
                timestamp: g.StartTs,
                direction: direction,
                length: bytes.Length,
                hex: hex,
                ascii: ascii,
                deltaMs: ms);

            var logLine = FormatTerminalLogLine(g.StartTs, direction, bytes.Length, hex, ascii);
            EnqueueDisplayedEntry(entry, logLine);
        }

        /// <summary>
        /// Queues a finished row for the UI drain timer and its line for the file writer.
        /// </summary>
        private void EnqueueDisplayedEntry(TrafficEntry entry, string logLine)
        {
            _pendingUiEntries.Enqueue(entry);
            TryEnqueueFileLogLine(logLine);
        }

        /// <summary>
        /// Runs on the UI dispatcher thread via _uiDrainTimer.
        /// While PauseDisplay is true, the log view freezes exactly where the user paused it.
        /// </summary>
        private void DrainPendingUi()
        {
            if (PauseDisplay)
                return;

            // At a 50 ms tick this adds at most 5000 rows per second; anything beyond that waits
            // in the queue for later ticks.
            const int maxPerTick = 250;

            int added = 0;
            while (added < maxPerTick && _pendingUiEntries.TryDequeue(out var row))
            {
                if (row is null)
                    continue;

                Entries.Add(row);
                added++;

                // A zero or negative MaxUiRows falls back to 5000. Trimming the oldest row after
                // each add keeps Entries at or under the cap.
                var cap = (MaxUiRows <= 0) ? 5000 : MaxUiRows;
                while (Entries.Count > cap)
                    Entries.RemoveAt(0);
            }
        }

        private static string MapDirectionToTxRx(string direction)
        {
            if (string.Equals(direction, "A->B", StringComparison.OrdinalIgnoreCase)) return "TX";
            if (string.Equals(direction, "B->A", StringComparison.OrdinalIgnoreCase)) return "RX";
            // Any other direction string is shown unchanged.
            return direction;
        }

        private void EnsureFileLoggerStarted()
        {
            if (!LogToFile) return;

            lock (_fileLogLock)
            {
                var path = LogPath;
                // An empty LogPath falls back to the default file name in the working directory.
                if (string.IsNullOrWhiteSpace(path))
                    path = "serial-bridge.log";

                // If already running for this exact path, keep it.
                if (_fileLogTask is not null && !_fileLogTask.IsCompleted &&
                    string.Equals(_activeLogPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _activeLogPath = path;

                // Ensure folder exists
                var dir = Path.GetDirectoryName(_activeLogPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                _fileLogCts?.Cancel();
                _fileLogCts?.Dispose();
                _fileLogCts = new CancellationTokenSource();

                var token = _fileLogCts.Token;

                // Passing the token means that if it is already cancelled, the delegate never runs
                // and no file is opened.
                _fileLogTask = Task.Run(async () =>
                {
                    try
                    {
                        // Append keeps earlier sessions in the file. ReadWrite sharing lets other
                        // programs open the log while it is being written.
                        var fs = new FileStream(_activeLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        // No BOM, so appending to an existing file never puts BOM bytes in the
                        // middle of it.
                        var sw = new StreamWriter(fs, new UTF8Encoding(false));
                        try
                        {
                            while (!token.IsCancellationRequested)
                            {
                                // On cancellation this throws OperationCanceledException; the
                                // finally block flushes and disposes before the outer catch
                                // swallows it.
                                var line = await _fileLogChannel.Reader.ReadAsync(token).ConfigureAwait(false);
                                await sw.WriteLineAsync(line).ConfigureAwait(false);

                                // Batch a little if more are immediately available (non-blocking).
                                var drained = 0;
                                // The post-increment allows up to 2000 extra lines, so one flush
                                // covers at most 2001 lines.
                                while (drained++ < 2000 && _fileLogChannel.Reader.TryRead(out var more))
                                {
                                    if (more is null) continue;
                                    await sw.WriteLineAsync(more).ConfigureAwait(false);
                                }

                                await sw.FlushAsync().ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            // Lines queued before the cancellation still go to this file.
                            try { while (_fileLogChannel.Reader.TryRead(out var rest)) await sw.WriteLineAsync(rest).ConfigureAwait(false); } catch { }
                            try { await sw.FlushAsync().ConfigureAwait(false); } catch { }
                            try { sw.Dispose(); } catch { }
                        }
                    }
                    catch
                    {
                        // swallow errors
                    }
                }, token);
            }
        }

        private async Task StopFileLoggerAsync()
        {
            CancellationTokenSource? cts;
            Task? task;

            // The fields are swapped out under the lock, but cancelling and awaiting happen
            // outside it, since an await cannot run inside a lock.
            lock (_fileLogLock)
            {
                cts = _fileLogCts;
                task = _fileLogTask;

                _fileLogCts = null;
                _fileLogTask = null;
                _activeLogPath = "";
            }

            if (cts is not null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }

            if (task is not null)
            {
                try { await task.ConfigureAwait(false); } catch { }
            }
        }

        private void TryEnqueueFileLogLine(string line)
        {
            // LogToFile is checked per line, so turning it off stops file output at once without
            // stopping a running writer.
            if (!LogToFile) return;

            // While paused, the UI is frozen at the grouped block view.
            // To keep the file exactly matching the visible log, we do NOT send
            // further TX/RX/SYS lines to the file until resume.
            if (PauseDisplay)
                return;

            // Every line goes through this check, so a line arriving after StopFileLoggerAsync
            // starts a fresh writer if LogToFile is still on.
            EnsureFileLoggerStarted();

            // Non-blocking: we just push into a channel. Never blocks UI or bridge.
            try
            {
                // On an unbounded channel, TryWrite fails only once the writer has been completed.
                _fileLogChannel.Writer.TryWrite(line);
            }
            catch
            {
            }
        }

        // -----------------------
        // Formatting helpers
        // -----------------------

        /// <summary>
        /// Terminal-style output line. Avoids CSV commas to stay clean/terminal-like.
        /// Format: "2025-12-22 23:11:45.123 -05:00 TX (52) AA BB CC  |....|"
        /// </summary>
        private static string FormatTerminalLogLine(DateTimeOffset ts, string txrx, int length, string hex, string ascii)
        {
            // Example: three bytes 41 42 0D sent A->B give "TX (3) 41 42 0D  |AB.|" after the
            // timestamp.
            return $"{ts:yyyy-MM-dd HH:mm:ss.fff zzz} {txrx} ({length}) {hex}  |{ascii}|";
        }

        private static string FormatSysLogLine(DateTimeOffset ts, string text)
        {
            return $"{ts:yyyy-MM-dd HH:mm:ss.fff zzz} SYS {text}";
        }

        /// <summary>
        /// Uppercase hex, space separated: "AA BB CC"
        /// </summary>
        private static string BytesToHexSpaced(byte[] buffer)
        {
            if (buffer.Length == 0) return "";

            // 3 chars per byte minus final space
            var chars = new char[(buffer.Length * 3) - 1];
            int idx = 0;

            for (int i = 0; i < buffer.Length; i++)
            {
                byte b = buffer[i];

                int hi = (b >> 4) & 0x0F;
                int lo = b & 0x0F;

                // Example: 0x3C gives hi 3 -> '3' and lo 12 -> 'A' + 2 = 'C'.
                chars[idx++] = (char)(hi < 10 ? ('0' + hi) : ('A' + (hi - 10)));
                chars[idx++] = (char)(lo < 10 ? ('0' + lo) : ('A' + (lo - 10)));

                if (i != buffer.Length - 1)
                    chars[idx++] = ' ';
            }

            return new string(chars);
        }

        /// <summary>
        /// ASCII representation (non-printable -> '.')
        /// </summary>
        private static string BytesToAscii(byte[] buffer, int count)
        {
            var chars = new char[count];

            for (int i = 0; i < count; i++)
            {
                byte b = buffer[i];
                // Only 0x20 through 0x7E print as themselves, so 0x41 shows 'A' and 0x0D shows
                // '.'.
                chars[i] = (b >= 0x20 && b <= 0x7E) ? (char)b : '.';
            }

            return new string(chars);
        }

        // -----------------------
        // Profiles
        // -----------------------

        private SerialBridgeConfig BuildConfigFromUi()
        {
            return new SerialBridgeConfig
            {
                PortA = PortA,
                PortB = PortB,

                Baud = Baud,
                DataBits = DataBits,
                Parity = Parity,
                StopBits = StopBits,
                Handshake = Handshake,
                DtrEnable = DtrEnable,
                RtsEnable = RtsEnable,

                ReadTimeoutMs = ReadTimeoutMs,
                WriteTimeoutMs = WriteTimeoutMs,
                ReadBufferSize = ReadBufferSize,

                FlushEachWrite = FlushEachWrite,

                LogToFile = LogToFile,
                LogPath = LogPath,

                CaptureRaw = CaptureRaw,
                CaptureFolder = CaptureFolder
            };
        }

        private void ApplyConfigToUi(SerialBridgeConfig cfg)
        {
            PortA = cfg.PortA;
            PortB = cfg.PortB;

            Baud = cfg.Baud;
            DataBits = cfg.DataBits;
            Parity = cfg.Parity;
            StopBits = cfg.StopBits;
            Handshake = cfg.Handshake;
            DtrEnable = cfg.DtrEnable;
            RtsEnable = cfg.RtsEnable;

            ReadTimeoutMs = cfg.ReadTimeoutMs;
            WriteTimeoutMs = cfg.WriteTimeoutMs;
            ReadBufferSize = cfg.ReadBufferSize;

            FlushEachWrite = cfg.FlushEachWrite;

            LogToFile = cfg.LogToFile;
            LogPath = cfg.LogPath;

            CaptureRaw = cfg.CaptureRaw;
            CaptureFolder = cfg.CaptureFolder;

            UpdateButtons();
        }

        private void SaveProfile()
        {
            try
            {
                var cfg = BuildConfigFromUi();
                var path = ProfileStore.GetDefaultProfilePath();
                ProfileStore.SaveProfile(path, cfg);
                StatusText = $"Profile saved: {path}";
            }
            catch (Exception ex)
            {
                StatusText = $"Save profile failed: {ex.Message}";
            }
        }

        private void LoadProfile()
        {
            try
            {
                var path = ProfileStore.GetDefaultProfilePath();
                var cfg = ProfileStore.LoadProfile(path);

                if (cfg is null)
                {
                    StatusText = $"No profile found: {path}";
                    return;
                }

                ApplyConfigToUi(cfg);
                StatusText = $"Profile loaded: {path}";
            }
            catch (Exception ex)
            {
                StatusText = $"Load profile failed: {ex.Message}";
            }
        }

        private void AutoLoadLastProfile()
        {
            try
            {
                var path = ProfileStore.TryGetLastProfilePath();
                if (string.IsNullOrWhiteSpace(path))
                    return;

                var cfg = ProfileStore.LoadProfile(path);
                if (cfg is null)
                    return;

                ApplyConfigToUi(cfg);
                StatusText = $"Loaded last profile: {path}";
            }
            catch
            {
            }
        }

        private void UpdateButtons()
        {
            // Commands re-query CanExecute, and the property notifications cover any bindings made
            // directly to CanStart or CanStop.
            if (StartCommand is RelayCommand rcStart) rcStart.RaiseCanExecuteChanged();
            if (StopCommand is RelayCommand rcStop) rcStop.RaiseCanExecuteChanged();

            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(CanStop));
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Holds ONE grouped TX/RX block until an idle gap or direction switch.
        /// </summary>
        private sealed class GroupState
        {
            /// <summary>
            /// Direction holds the raw bridge string ("A-&gt;B" and similar); it is mapped to TX/RX
            /// only when the row is built.
            /// </summary>
            public string Direction { get; }
            public DateTimeOffset StartTs { get; }
            public DateTimeOffset LastTs { get; set; }

            private readonly ArrayBufferWriter<byte> _writer = new ArrayBufferWriter<byte>(initialCapacity: 4096);

            public GroupState(string direction, DateTimeOffset startTs, DateTimeOffset lastTs)
            {
                Direction = direction;
                StartTs = startTs;
                LastTs = lastTs;
            }

            public void Append(byte[] chunk)
            {
                // GetSpan returns at least chunk.Length bytes and grows the buffer past its
                // initial 4096 as needed, so a block has no fixed size limit.
                var span = _writer.GetSpan(chunk.Length);
                chunk.AsSpan().CopyTo(span);
                _writer.Advance(chunk.Length);
            }

            public byte[] ToArray()
            {
                // This returns a copy, so the row's bytes do not share memory with the writer.
                return _writer.WrittenSpan.ToArray();
            }
        }
    }
}

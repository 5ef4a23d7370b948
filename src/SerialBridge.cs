/*
 * Joins two serial ports into a transparent bridge, copying bytes in both directions while
 * reporting each chunk to listeners. Start builds both ports from one config, optionally opens
 * append-mode capture files, opens the ports and launches one pump task per direction on a shared
 * cancellation token. StopAsync cancels, closes the ports to break pending I/O, waits up to two
 * seconds for the pumps, then releases everything. Stops are serialized by a semaphore. The
 * _started flag gates both Start and StopAsync, and it is cleared only once the stop completes.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace SerialBridgeSniffer
{
    public sealed class SerialBridge : IDisposable
    {
        private readonly SerialBridgeConfig _config;
        private SerialPort _portA;
        private SerialPort _portB;
        private FileStream _capAtoB;
        private FileStream _capBToA;
        private CancellationTokenSource _cts;
        private Task _taskAToB;
        private Task _taskBToA;
        /// <summary>
        /// Set before anything is opened, so a stop issued during a failed start still runs its
        /// cleanup. Cleared last in StopAsync so that Start can run again.
        /// </summary>
        private volatile bool _started;

        public event Action<string> OnLogLine;
        /// <summary>
        /// Arguments are the direction label, the pump's reused read buffer, the byte count and the
        /// read time. The handler runs synchronously on the pump's continuation, which may be a
        /// thread-pool thread. It must copy the first count bytes before returning, because the
        /// next read overwrites the buffer.
        /// </summary>
        public event Action<string, byte[], int, DateTimeOffset> OnTraffic;

        // Stop 전용 락: 동시 Stop/연속 호출을 직렬화
        private readonly SemaphoreSlim _stopGate = new(1, 1);

        public SerialBridge(SerialBridgeConfig config) => _config = config;

        public void Start()
        {
            if (_started) throw new InvalidOperationException("Bridge already started.");
            _started = true;

            try
            {
                _portA = BuildSerialPort(_config.PortA, _config);
                _portB = BuildSerialPort(_config.PortB, _config);

                // Capture opens before the ports. A capture failure only logs, so the bridge still
                // runs without capture. A port failure afterwards leaves the capture files for
                // StopAsync to close.
                OpenCaptureOnly();

                Log($"START requested. A={_config.PortA} B={_config.PortB} baud={_config.Baud} data={_config.DataBits} parity={_config.Parity} stop={_config.StopBits} handshake={_config.Handshake} DTR={_config.DtrEnable} RTS={_config.RtsEnable}");
                Log($"IO: ReadTimeoutMs={_config.ReadTimeoutMs} WriteTimeoutMs={_config.WriteTimeoutMs} BufferSize={_config.ReadBufferSize} FlushEachWrite={_config.FlushEachWrite}");
                Log($"Capture: CaptureRaw={_config.CaptureRaw} CaptureFolder={_config.CaptureFolder}");

                _portA.Open();
                _portB.Open();
                Log("Ports opened OK.");

                // A new token source is made per start, because the previous one is disposed on
                // stop.
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;

                // Each pump first runs synchronously up to its first read, so its "loop started"
                // line is logged before "Pump tasks started".
                _taskAToB = PumpAsync(_portA, _portB, "A->B", _capAtoB, ct);
                _taskBToA = PumpAsync(_portB, _portA, "B->A", _capBToA, ct);

                Log("Pump tasks started.");
            }
            catch (Exception ex)
            {
                // The original exception is rethrown unchanged after cleanup is attempted.
                Log("START FAILED: " + ex);
                // 부분 오픈 정리
                try { StopAsync(); } catch { }
                throw;
            }
        }

        public async Task StopAsync()
        {
            // 동시 Stop 시 resources 정리/null 스케줄링/SerialPort.Dispose가 경쟁하지 않도록
            await _stopGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A second concurrent stop waits on the gate, then finds _started already false
                // and returns.
                if (!_started)
                    return;

                Log("STOP requested.");

                // 1) 먼저 취소
                var cts = _cts;
                if (cts != null)
                {
                    try { cts.Cancel(); } catch { }
                }

                // 2) 포트 먼저 닫아서 BaseStream.ReadAsync / WriteAsync를 확실히 깨움
                try
                {
                    // Close errors are logged rather than thrown, so the other port and the
                    // remaining cleanup still run.
                    if (_portA != null && _portA.IsOpen)
                    {
                        Log("Closing PortA...");
                        _portA.Close();
                        Log("PortA closed.");
                    }
                }
                catch (Exception ex) { Log("PortA close error: " + ex.Message); }

                try
                {
                    if (_portB != null && _portB.IsOpen)
                    {
                        Log("Closing PortB...");
                        _portB.Close();
                        Log("PortB closed.");
                    }
                }
                catch (Exception ex) { Log("PortB close error: " + ex.Message); }

                // 3) 태스크 종료 대기(단, 타임아웃 걸어서 UI 멈춤 방지)
                var t1 = _taskAToB ?? Task.CompletedTask;
                var t2 = _taskBToA ?? Task.CompletedTask;

                var shutdownGate = Task.WhenAll(t1, t2);
                // If the pumps outlast this two-second window, they keep running unobserved. Their
                // later faults against the disposed ports and files are not seen here.
                var timeoutGate = Task.Delay(TimeSpan.FromSeconds(2));

                var completed = await Task.WhenAny(shutdownGate, timeoutGate).ConfigureAwait(false);
                if (completed == timeoutGate)
                {
                    Log("STOP warning: tasks did not complete within timeout (forcing cleanup anyway).");
                }
                else
                {
                    // Awaiting the already completed WhenAll re-raises any fault so that it can be
                    // logged.
                    try { await shutdownGate.ConfigureAwait(false); }
                    catch (Exception ex) { Log("task completion error: " + ex.Message); }
                    Log("tasks stopped.");
                }

                // 4) 리소스 해제
                _taskAToB = null;
                _taskBToA = null;

                // Disposal happens only after the pumps finished or the wait timed out, so a pump
                // is unlikely to be touching the token mid-disposal.
                try { cts?.Dispose(); } catch { }
                _cts = null;

                CloseCaptureOnly();

                try { _portA?.Dispose(); } catch { }
                try { _portB?.Dispose(); } catch { }

                _portA = null;
                _portB = null;

                _started = false;
                Log("STOP complete (resources released).");
            }
            finally
            {
                _stopGate.Release();
            }
        }

        private async Task PumpAsync(SerialPort from, SerialPort to, string direction, FileStream captureStream, CancellationToken ct)
        {
            // A size of zero or below falls back to 4096; for example, ReadBufferSize = -1 gives a
            // 4096-byte buffer. Each pump allocates its own buffer once and reuses it for every
            // read.
            int bufSize = _config.ReadBufferSize <= 0 ? 4096 : _config.ReadBufferSize;
            var buffer = new byte[bufSize];

            Log($"{direction} loop started.");

            // Cancellation is checked only between chunks. A read already pending ends through the
            // token or through the port closing, which the catches below turn into a return.
            while (!ct.IsCancellationRequested)
            {
                int n;
                try
                {
                    // StopAsync에서 from.Close() 되면 아래 예외 중 하나로 정상적으로 빠져야 함
                    n = await from.BaseStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    Log($"{direction} read canceled.");
                    return;
                }
                catch (ObjectDisposedException)
                {
                    Log($"{direction} read disposed (port closed).");
                    return;
                }
                catch (IOException ex)
                {
                    Log($"{direction} read IO exception: {ex.Message}");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"{direction} read exception: {ex}");
                    return;
                }

                // A zero-length read is skipped without notifying, capturing or forwarding.
                if (n <= 0)
                    continue;

                var ts = DateTimeOffset.Now;
                // Each chunk is first reported, then captured, and only then forwarded, so slow
                // handlers delay delivery to the other port.
                OnTraffic?.Invoke(direction, buffer, n, ts);

                // capture: Capture 모드에서만 여기로 들어옴
                if (captureStream != null)
                {
                    // A capture error is logged and forwarding continues. The flush after every
                    // chunk makes the data visible to other readers, whom FileShare.Read permits.
                    try
                    {
                        await captureStream.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        await captureStream.FlushAsync(ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log($"{direction} capture error: {ex.Message}");
                    }
                }

                try
                {
                    // Any forward failure ends only this direction. The opposite pump keeps
                    // running until StopAsync.
                    await to.BaseStream.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                    if (_config.FlushEachWrite)
                        await to.BaseStream.FlushAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    Log($"{direction} forward canceled.");
                    return;
                }
                catch (ObjectDisposedException)
                {
                    Log($"{direction} forward disposed (port closed).");
                    return;
                }
                catch (IOException ex)
                {
                    Log($"{direction} forward IO exception: {ex.Message}");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"{direction} forward exception: {ex.Message}");
                    return;
                }
            }

            // Reached only when cancellation is seen at the top of the loop, between chunks.
            Log($"{direction} loop exit requested.");
        }

        private void OpenCaptureOnly()
        {
            if (!_config.CaptureRaw)
                return;

            try
            {
                var folder = string.IsNullOrWhiteSpace(_config.CaptureFolder)
                    ? ProfileStore.GetAppFolder()
                    : _config.CaptureFolder;

                Directory.CreateDirectory(folder);

                var pathAtoB = Path.Combine(folder, "AtoB.bin");
                var pathBtoA = Path.Combine(folder, "BtoA.bin");

                // Append mode with fixed names means captures from every session accumulate in the
                // same two files.
                _capAtoB = new FileStream(pathAtoB, FileMode.Append, FileAccess.Write, FileShare.Read);
                _capBToA = new FileStream(pathBtoA, FileMode.Append, FileAccess.Write, FileShare.Read);

                Log("Capture files opened.");
            }
            catch (Exception ex)
            {
                Log("Failed to open capture files: " + ex.Message);
                // Both are cleared even if the first opened, so capture is all or nothing; a
                // stream already opened is closed first.
                _capAtoB?.Dispose();
                _capAtoB = null;
                _capBToA = null;
            }
        }

        private void CloseCaptureOnly()
        {
            try { _capAtoB?.Dispose(); } catch { }
            _capAtoB = null;

            try { _capBToA?.Dispose(); } catch { }
            _capBToA = null;
        }

        private void Log(string message)
        {
            // Uses local time with milliseconds and UTC offset, the same format as
            // TrafficEntry.TimeText.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}";
            OnLogLine?.Invoke(line);
        }

        private static SerialPort BuildSerialPort(string portName, SerialBridgeConfig config)
        {
            // Both ports get identical line settings; only the name differs. NewLine affects the
            // port's line-based methods, which the pumps never call.
            return new SerialPort(portName, config.Baud, config.Parity, config.DataBits, config.StopBits)
            {
                Handshake = config.Handshake,
                ReadTimeout = config.ReadTimeoutMs,
                WriteTimeout = config.WriteTimeoutMs,
                DtrEnable = config.DtrEnable,
                RtsEnable = config.RtsEnable,
                NewLine = "\n"
            };
        }

        public void Dispose()
        {
            // Blocks on the asynchronous stop and swallows its errors. After the gate is disposed,
            // a later StopAsync would throw ObjectDisposedException from WaitAsync.
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
            _stopGate.Dispose();
        }
    }
}

/*
 * Runs a two-way voice session with one agent PC, chosen by its number. StartAsync hooks the
 * AdminService events, starts the speaker, and asks the agent for a direct listener. It waits for
 * the agent's port message, connects over TCP and checks a handshake. After that, mic frames go
 * out and incoming frames are read, each with a length prefix. If any step fails or times out, it
 * tells the agent to stop and asks for relay mode instead, where frames travel as base64 through
 * AdminService. Both paths share one playback buffer and the push-to-talk gate. StopAsync unhooks
 * the events and releases everything.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Rennetor.Admin.Services
{
    public class VoiceChatService : IDisposable
    {
        // 16 kHz mono 16-bit.
        private static readonly WaveFormat Fmt = new(16000, 16, 1);

        private readonly AdminService _svc;
        private readonly int _pcNumber;
        private readonly string _clientIp;

        // Direct connection (preferred)
        private TcpClient? _directTcp;
        private NetworkStream? _directStream;

        // Relay fallback
        private bool _relay;

        // Audio pipeline (same objects both modes)
        private WaveInEvent? _mic;
        private WaveOutEvent? _speaker;
        private BufferedWaveProvider? _playback;
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Keeps each length prefix and its payload adjacent on the stream when capture callbacks
        /// overlap.
        /// </summary>
        private readonly object _writeLock = new();

        // Set by the agent's port message; awaited during StartAsync
        private TaskCompletionSource<(string ip, int port)>? _portTcs;

        /// <summary>
        /// Volatile because key events set it while the capture callback thread reads it.
        /// </summary>
        private volatile bool _pttHeld;
        private VoiceMode _mode;

        public bool IsActive { get; private set; }

        public VoiceChatService(AdminService svc, int pcNumber, string clientIp)
        {
            _svc = svc;
            _pcNumber = pcNumber;
            _clientIp = clientIp;
        }

        // -----------------------------------------------------------------------
        // VoiceMode + PTT
        // -----------------------------------------------------------------------

        public VoiceMode Mode
        {
            get => _mode;
            set => _mode = value;
        }

        /// <summary>
        /// Called on PTT key press/release.
        /// </summary>
        public void SetPtt(bool held) => _pttHeld = held;

        /// <summary>
        /// True when the mic should be sending audio.
        /// In AlwaysTransmit mode, PTT is permanently held.
        /// </summary>
        private bool Transmitting =>
            _mode == VoiceMode.AlwaysTransmit || _pttHeld;

        // -----------------------------------------------------------------------
        // Start
        // -----------------------------------------------------------------------

        public async Task StartAsync()
        {
            // A repeated call while active returns without subscribing twice or opening a second
            // device.
            if (IsActive) return;
            IsActive = true;
            // A new source on each start, since StopAsync cancels the previous one and a cancelled
            // source cannot be reused.
            _cts = new CancellationTokenSource();

            // Subscribed before any request goes out so an early port message or relay frame is
            // not lost; StopAsync removes both handlers.
            _svc.VoiceChatPortReceived += OnPortReceived;
            _svc.VoiceFrameReceived += OnRelayFrame;

            // Set up audio playback first so frames can be queued immediately
            StartPlayback();

            // Register TCS before sending the start command so a quick reply is not missed.
            _portTcs = new TaskCompletionSource<(string, int)>();

            await _svc.RequestVoiceChatAsync(_pcNumber, relay: false);

            // Wait up to 5 s for the agent to open a listener and report its port
            Task timeout = Task.Delay(5000);
            // If no port arrives within 5 s, the delay wins and control falls through to the relay
            // path below.
            Task first = await Task.WhenAny(_portTcs.Task, timeout);

            if (first == _portTcs.Task)
            {
                var (ip, port) = await _portTcs.Task;
                try
                {
                    _directTcp = new TcpClient();

                    Task connectTask = _directTcp.ConnectAsync(ip, port);

                    // The connect is limited to 3 s; a timeout throws into the catch, which closes
                    // the client.
                    Task done = await Task.WhenAny(connectTask, Task.Delay(3000));
                    if (done != connectTask) throw new TimeoutException("Direct connect timed out.");

                    await connectTask;

                    _directStream = _directTcp.GetStream();

                    // Handshake — identifies this stream as the voice channel
                    byte[] hs = System.Text.Encoding.ASCII.GetBytes("RENNETOR_VOICE\n");
                    await _directStream.WriteAsync(hs);

                    byte[] ack = new byte[16];
                    using var hsCts = new CancellationTokenSource(3000);
                    // The agent must answer within 3 s with text that trims to "OK", so "OK\n"
                    // also passes; any other reply, a closed stream (n = 0 gives an empty string)
                    // or a timeout throws into the catch.
                    int n = await _directStream.ReadAsync(ack, 0, ack.Length, hsCts.Token);
                    if (System.Text.Encoding.ASCII.GetString(ack, 0, n).Trim() != "OK")
                        throw new Exception("bad handshake");

                    _relay = false;
                    StartMicDirect();
                    // Fire-and-forget receive loop; on an unexpected error it ends the whole
                    // session itself.
                    _ = Task.Run(() => PlaybackLoopDirect(_cts.Token));

                    return; // Direct mode established
                }
                catch
                {
                    // Direct attempt failed — clean up and fall through to relay
                    try { _directStream?.Close(); _directTcp?.Close(); } catch { }
                    _directStream = null;
                    _directTcp = null;
                }
            }

            // Fallback: route audio through the relay
            await _svc.StopVoiceChatAsync(_pcNumber); // stop agent's listener
            // Set before the relay request so frames that arrive right after it are played rather
            // than dropped.
            _relay = true;
            await _svc.RequestVoiceChatAsync(_pcNumber, relay: true);
            StartMicRelay();
        }

        // -----------------------------------------------------------------------
        // Incoming port from agent
        // -----------------------------------------------------------------------

        private void OnPortReceived(string ip, int port, int pcNum)
        {
            // Port messages for other PCs are ignored; TrySetResult lets a late or duplicate
            // message pass without throwing.
            if (pcNum == _pcNumber)
                _portTcs?.TrySetResult((ip, port));
        }

        // -----------------------------------------------------------------------
        // Speaker (playback) — shared by both modes
        // -----------------------------------------------------------------------

        private void StartPlayback()
        {
            // 3 s × 32,000 bytes/s = 96,000 bytes; once full, new samples are discarded instead of
            // throwing, which keeps latency bounded.
            _playback = new BufferedWaveProvider(Fmt)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(3),
            };
            _speaker = new WaveOutEvent();
            _speaker.Init(_playback);
            _speaker.Play();
        }

        // Called from AdminService when a relay frame arrives
        private void OnRelayFrame(string base64Pcm)
        {
            if (!_relay) return;
            try
            {
                // Malformed base64 throws FormatException, which is swallowed, so only that frame
                // is lost.
                byte[] pcm = Convert.FromBase64String(base64Pcm);
                _playback?.AddSamples(pcm, 0, pcm.Length);
            }
            catch { }
        }

        private async Task PlaybackLoopDirect(CancellationToken token)
        {
            byte[] lenBuf = new byte[4];
            try
            {
                // Each frame is a 4-byte length in host byte order, written by BitConverter on the
                // sending side, then that many PCM bytes. Both reads loop because ReadAsync may
                // return fewer bytes than requested.
                while (!token.IsCancellationRequested && _directStream != null)
                {
                    int r = 0;
                    while (r < 4)
                    {
                        int n = await _directStream.ReadAsync(lenBuf, r, 4 - r, token);
                        // Zero bytes means the peer closed the connection; the loop returns
                        // quietly without calling StopAsync.
                        if (n == 0) return;
                        r += n;
                    }
                    int len = BitConverter.ToInt32(lenBuf, 0);
                    // A normal 40 ms frame is 1,280 bytes; the 1,000,000-byte cap is about 31 s of
                    // audio. A zero, negative or larger length ends the loop.
                    if (len <= 0 || len > 1_000_000) return;

                    byte[] pcm = new byte[len];
                    r = 0;
                    while (r < len)
                    {
                        int n = await _directStream.ReadAsync(pcm, r, len - r, token);
                        if (n == 0) return;
                        r += n;
                    }
                    _playback?.AddSamples(pcm, 0, len);
                }
            }
            catch (OperationCanceledException) { }
            catch { await StopAsync(); }
        }

        // -----------------------------------------------------------------------
        // Microphone — two send paths
        // -----------------------------------------------------------------------

        private void StartMicDirect()
        {
            _mic = new WaveInEvent
            {
                WaveFormat = Fmt,
                BufferMilliseconds = 40,
            };
            _mic.DataAvailable += (_, e) =>
            {
                // Capture keeps running while not transmitting, so pressing PTT sends audio at
                // once; the unsent audio is simply dropped.
                if (!Transmitting) return;
                // Local copy so that StopAsync nulling the field mid-callback cannot cause a null
                // reference; writing to a closed stream throws and is swallowed.
                var stream = _directStream;
                if (stream == null) return;
                try
                {
                    byte[] lenPrefix = BitConverter.GetBytes(e.BytesRecorded);
                    lock (_writeLock)
                    {
                        stream.Write(lenPrefix, 0, 4);
                        stream.Write(e.Buffer, 0, e.BytesRecorded);
                    }
                }
                catch { }
            };
            // If the microphone fails to start, the error is swallowed and the session continues
            // receive-only.
            try { _mic.StartRecording(); } catch { }
        }

        private void StartMicRelay()
        {
            _mic = new WaveInEvent
            {
                WaveFormat = Fmt,
                BufferMilliseconds = 40,
            };
            _mic.DataAvailable += (_, e) =>
            {
                if (!Transmitting) return;
                try
                {
                    // Copies exactly BytesRecorded bytes, since e.Buffer can be larger than what
                    // was recorded; 1,280 bytes become a 1,708-character base64 string.
                    byte[] pcm = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, pcm, e.BytesRecorded);
                    // Not awaited, so the capture thread is not held up by the send.
                    _ = _svc.SendVoiceFrameToClientAsync(_pcNumber, Convert.ToBase64String(pcm));
                }
                catch { }
            };
            try { _mic.StartRecording(); } catch { }
        }

        // -----------------------------------------------------------------------
        // Stop
        // -----------------------------------------------------------------------

        public async Task StopAsync()
        {
            // Also makes the StopAsync call from PlaybackLoopDirect return at once once a stop is
            // already under way.
            if (!IsActive) return;
            IsActive = false;

            _svc.VoiceChatPortReceived -= OnPortReceived;
            _svc.VoiceFrameReceived -= OnRelayFrame;

            // Cancelled first so the receive loop leaves through its cancellation branch; an error
            // from the later close would only reach this method again and return.
            _cts.Cancel();
            try { await _svc.StopVoiceChatAsync(_pcNumber); } catch { }

            try { _mic?.StopRecording(); } catch { }
            try { _mic?.Dispose(); } catch { }

            try { _speaker?.Stop(); } catch { }
            try { _speaker?.Dispose(); } catch { }

            try { _directStream?.Close(); } catch { }
            try { _directTcp?.Close(); } catch { }

            // Clearing the fields lets a later StartAsync build fresh objects, and a null
            // _directStream also ends the receive loop's condition.
            _mic = null;
            _speaker = null;
            _playback = null;
            _directStream = null;
            _directTcp = null;
        }

        /// <summary>
        /// Blocks the caller until StopAsync completes.
        /// </summary>
        public void Dispose() => StopAsync().GetAwaiter().GetResult();
    }
}

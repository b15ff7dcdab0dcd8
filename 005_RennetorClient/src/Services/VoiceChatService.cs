using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Rennetor.Client.Services
{
    public class VoiceChatService : IDisposable
    {
        private readonly ClientService _client;
        private TcpListener? _listener;
        private TcpClient? _directConn;
        private NetworkStream? _directStream;
        private readonly object _writeLock = new();
        private CancellationTokenSource? _cts;
        private bool _relayMode;

        private WaveInEvent? _mic;
        private WaveOutEvent? _speaker;
        private BufferedWaveProvider? _playback;

        private static readonly WaveFormat Fmt = new(16000, 16, 1);

        public bool IsActive { get; private set; }
        public int DirectPort { get; private set; }

        public VoiceChatService(ClientService client) => _client = client;

        public async Task StartAsync(bool relayMode)
        {
            if (IsActive) await StopAsync();
            IsActive = true;
            _relayMode = relayMode;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            StartPlayback();

            if (!relayMode)
            {
                _listener = new TcpListener(IPAddress.Any, 0);
                _listener.Start();
                DirectPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _ = Task.Run(() => AcceptDirectAsync(token));
            }
            else
            {
                StartMicRelay();
            }
        }

        private async Task AcceptDirectAsync(CancellationToken token)
        {
            try
            {
                _directConn = await _listener!.AcceptTcpClientAsync(token);
                _directStream = _directConn.GetStream();

                var buf = new byte[64];
                int total = 0;
                while (total < buf.Length)
                {
                    int n = await _directStream.ReadAsync(buf, total, buf.Length - total, token);
                    if (n == 0) { await StopAsync(); return; }
                    total += n;
                    if (buf[total - 1] == '\n') break;
                }
                string handshake = Encoding.ASCII.GetString(buf, 0, total).Trim();
                if (handshake != "RENNETOR_VOICE") { await StopAsync(); return; }

                var ack = Encoding.ASCII.GetBytes("OK\n");
                await _directStream.WriteAsync(ack, 0, ack.Length, token);

                StartMicDirect();
                _ = Task.Run(() => PlaybackLoopDirect(token));
            }
            catch (OperationCanceledException) { }
            catch { await StopAsync(); }
        }

        private void StartPlayback()
        {
            _playback = new BufferedWaveProvider(Fmt)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(3)
            };
            _speaker = new WaveOutEvent();
            _speaker.Init(_playback);
            _speaker.Play();
        }

        public void PlayRelayFrame(byte[] pcm)
        {
            try { _playback?.AddSamples(pcm, 0, pcm.Length); } catch { }
        }

        private async Task PlaybackLoopDirect(CancellationToken token)
        {
            var lenBuf = new byte[4];
            try
            {
                while (!token.IsCancellationRequested && _directStream != null)
                {
                    int r = 0;
                    while (r < 4)
                    {
                        int n = await _directStream.ReadAsync(lenBuf, r, 4 - r, token);
                        if (n == 0) return;
                        r += n;
                    }
                    int len = BitConverter.ToInt32(lenBuf, 0);
                    if (len <= 0 || len > 1_000_000) return;
                    var pcm = new byte[len];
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

        private void StartMicDirect()
        {
            _mic = new WaveInEvent { WaveFormat = Fmt, BufferMilliseconds = 40 };
            _mic.DataAvailable += (_, e) =>
            {
                var s = _directStream;
                if (s == null) return;
                try
                {
                    var len = BitConverter.GetBytes(e.BytesRecorded);
                    lock (_writeLock)
                    {
                        s.Write(len, 0, 4);
                        s.Write(e.Buffer, 0, e.BytesRecorded);
                    }
                }
                catch { }
            };
            try { _mic.StartRecording(); } catch { }
        }

        private void StartMicRelay()
        {
            _mic = new WaveInEvent { WaveFormat = Fmt, BufferMilliseconds = 40 };
            _mic.DataAvailable += (_, e) =>
            {
                try
                {
                    var copy = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, copy, e.BytesRecorded);
                    _ = _client.SendVoiceFrameToAdminAsync(Convert.ToBase64String(copy));
                }
                catch { }
            };
            try { _mic.StartRecording(); } catch { }
        }

        public Task StopAsync()
        {
            IsActive = false;
            _cts?.Cancel();
            try { _mic?.StopRecording(); } catch { }
            try { _mic?.Dispose(); } catch { }
            try { _speaker?.Stop(); } catch { }
            try { _speaker?.Dispose(); } catch { }
            try { _directStream?.Close(); } catch { }
            try { _directConn?.Close(); } catch { }
            try { _listener?.Stop(); } catch { }
            _mic = null; _speaker = null; _playback = null;
            _directStream = null; _directConn = null; _listener = null;
            return Task.CompletedTask;
        }

        public void Dispose() => StopAsync().GetAwaiter().GetResult();
    }
}

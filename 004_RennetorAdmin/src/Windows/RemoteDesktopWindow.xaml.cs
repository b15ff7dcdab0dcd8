using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using Rennetor.Admin.Services;
using Rennetor.Shared.Network;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// A PC's screen with the admin's mouse and keyboard on it, and its clipboard text both ways.
    /// As the file-transfer and voice windows: a direct link to the PC first (its port comes
    /// through the server, the link opens with "RENNETOR_SCREEN" and is answered "OK"), the server
    /// relay when that fails. Both carry ScreenFrame and RemoteClipboardResult from the PC and
    /// RemoteInput to it.
    /// </summary>
    public partial class RemoteDesktopWindow : Window
    {
        // One event per RemoteInput: a kind byte, then little-endian Int32 arguments, or UTF-8 text
        // for the clipboard; the PC reads it in ClientService.RemoteSupport ApplyRemoteInput.
        // Pointer positions are 0–65535 across the PC's screen.
        private const byte InputMouseMove = 1, InputMouseDown = 2, InputMouseUp = 3, InputWheel = 4,
            InputKeyDown = 5, InputKeyUp = 6, InputClipboardGet = 7, InputClipboardSet = 8;

        /// <summary>Mouse moves closer together than this are not sent.</summary>
        private const int MoveIntervalMs = 30;

        private readonly AdminService _svc;
        private readonly int _pcNumber;
        private readonly string _clientIp;

        private TcpClient? _directTcp;
        private NetworkStream? _directStream;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly CancellationTokenSource _cts = new();
        private TaskCompletionSource<(string ip, int port)>? _portTcs;
        private bool _relay;
        private bool _closed;
        private DateTime _lastMove;

        public RemoteDesktopWindow(AdminService svc, int pcNumber, string clientIp)
        {
            InitializeComponent();
            _svc = svc;
            _pcNumber = pcNumber;
            _clientIp = clientIp;
            Title = $"Remote Desktop — PC-{pcNumber:D2}";

            _svc.ScreenSharePortReceived += OnPortReceived;
            _svc.ScreenFrameReceived += OnRelayFrame;
            _svc.RemoteClipboardReceived += OnClipboardReceived;

            PreviewKeyDown += (_, e) => OnKey(e, InputKeyDown);
            PreviewKeyUp += (_, e) => OnKey(e, InputKeyUp);
            Loaded += async (_, _) => await ConnectAsync();
            Closing += (_, _) => Cleanup();
        }

        // ── Connection ───────────────────────────────────────────────────

        private async Task ConnectAsync()
        {
            StatusText.Text = $"Trying direct connection to {_clientIp}...";
            _portTcs = new TaskCompletionSource<(string, int)>();
            await _svc.RequestScreenShareAsync(_pcNumber, relay: false);

            if (await Task.WhenAny(_portTcs.Task, Task.Delay(5000)) == _portTcs.Task)
            {
                var (ip, port) = await _portTcs.Task;
                try
                {
                    _directTcp = new TcpClient();
                    var connect = _directTcp.ConnectAsync(ip, port);
                    if (await Task.WhenAny(connect, Task.Delay(3000)) != connect)
                        throw new TimeoutException("Direct connect timed out.");
                    await connect;
                    var stream = _directTcp.GetStream();

                    await stream.WriteAsync(Encoding.ASCII.GetBytes("RENNETOR_SCREEN\n"));
                    var ack = new byte[16];
                    int n;
                    using (var ackCts = new CancellationTokenSource(3000))
                        n = await stream.ReadAsync(ack, 0, ack.Length, ackCts.Token);
                    if (Encoding.ASCII.GetString(ack, 0, n).Trim() != "OK")
                        throw new Exception("Handshake rejected.");

                    _directStream = stream;
                    _ = Task.Run(() => DirectReceiveLoopAsync(stream, _cts.Token));
                    ModeText.Text = "  [Direct]";
                    StatusText.Text = $"Connected to PC-{_pcNumber:D2} ({ip})";
                    return;
                }
                catch { /* Fall through to relay */ }
            }

            try { _directTcp?.Close(); } catch { }
            _directTcp = null;
            _directStream = null;
            if (_closed) return;
            await _svc.StopScreenShareAsync(_pcNumber);
            _relay = true;
            ModeText.Text = "  [Server Relay]";
            StatusText.Text = $"Relaying through server for PC-{_pcNumber:D2}";
            await _svc.RequestScreenShareAsync(_pcNumber, relay: true);
        }

        private void OnPortReceived(string ip, int port, int pcNum)
        {
            if (pcNum == _pcNumber)
                _portTcs?.TrySetResult((ip, port));
        }

        private async Task DirectReceiveLoopAsync(NetworkStream stream, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var msg = await NetworkHelper.ReceiveMessageAsync(stream, 16777216);
                    if (msg == null) break;
                    var payload = JObject.Parse(msg.Payload);
                    if (msg.Type == MessageType.ScreenFrame)
                        ShowFrame((string?)payload["Base64"] ?? "");
                    else if (msg.Type == MessageType.RemoteClipboardResult)
                        OnClipboardReceived((string?)payload["Text"] ?? "");
                }
            }
            catch { }
            if (!token.IsCancellationRequested)
                Dispatcher.BeginInvoke(() => StatusText.Text = $"PC-{_pcNumber:D2} closed the connection.");
        }

        private void OnRelayFrame(string base64)
        {
            // Relayed frames carry no PC number: they count only once this window is on the relay.
            if (_relay) ShowFrame(base64);
        }

        private void ShowFrame(string base64)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
                    bmp.EndInit();
                    bmp.Freeze();
                    ScreenImage.Source = bmp;
                }
                catch { }
            });
        }

        private void OnClipboardReceived(string text)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try { Clipboard.SetText(text); } catch { }
                AdminToast.Show($"PC-{_pcNumber:D2} clipboard copied ({text.Length} characters).");
            });
        }

        private void Cleanup()
        {
            _closed = true;
            _cts.Cancel();
            _svc.ScreenSharePortReceived -= OnPortReceived;
            _svc.ScreenFrameReceived -= OnRelayFrame;
            _svc.RemoteClipboardReceived -= OnClipboardReceived;
            try { _directStream?.Close(); } catch { }
            try { _directTcp?.Close(); } catch { }
            _ = _svc.StopScreenShareAsync(_pcNumber);
        }

        // ── Input ────────────────────────────────────────────────────────

        private async void SendInput(byte kind, params int[] args)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(kind);
                foreach (var a in args) w.Write(a);
            }
            await SendInputAsync(ms.ToArray());
        }

        private async Task SendInputAsync(byte[] data)
        {
            try
            {
                var direct = _directStream;
                if (direct == null)
                {
                    if (_relay) await _svc.SendRemoteInputAsync(_pcNumber, data);
                    return;
                }
                await _writeLock.WaitAsync();
                try
                {
                    await NetworkHelper.SendMessageAsync(direct, NetworkMessage.Create(MessageType.RemoteInput,
                        new { Data = Convert.ToBase64String(data) }));
                }
                finally { _writeLock.Release(); }
            }
            catch { }
        }

        /// <summary>The pointer's place on the shown frame, scaled to 0–65535 each way.</summary>
        private (int x, int y)? ScreenPoint(MouseEventArgs e)
        {
            if (ScreenImage.Source == null || ScreenImage.ActualWidth <= 0 || ScreenImage.ActualHeight <= 0) return null;
            var p = e.GetPosition(ScreenImage);
            int x = (int)Math.Clamp(p.X / ScreenImage.ActualWidth * 65535, 0, 65535);
            int y = (int)Math.Clamp(p.Y / ScreenImage.ActualHeight * 65535, 0, 65535);
            return (x, y);
        }

        private static int Button(MouseButton b) => b switch { MouseButton.Right => 1, MouseButton.Middle => 2, _ => 0 };

        private void ScreenImage_MouseMove(object sender, MouseEventArgs e)
        {
            if ((DateTime.UtcNow - _lastMove).TotalMilliseconds < MoveIntervalMs) return;
            if (ScreenPoint(e) is not (int x, int y)) return;
            _lastMove = DateTime.UtcNow;
            SendInput(InputMouseMove, x, y);
        }

        private void ScreenImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ScreenPoint(e) is not (int x, int y)) return;
            ScreenImage.CaptureMouse();
            SendInput(InputMouseDown, Button(e.ChangedButton), x, y);
            e.Handled = true;
        }

        private void ScreenImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ScreenImage.ReleaseMouseCapture();
            if (ScreenPoint(e) is not (int x, int y)) return;
            SendInput(InputMouseUp, Button(e.ChangedButton), x, y);
            e.Handled = true;
        }

        private void ScreenImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            SendInput(InputWheel, e.Delta);
            e.Handled = true;
        }

        /// <summary>Keys go to the PC as virtual-key codes; Alt combinations arrive as Key.System.</summary>
        private void OnKey(KeyEventArgs e, byte kind)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            int vk = KeyInterop.VirtualKeyFromKey(key);
            if (vk == 0) return;
            SendInput(kind, vk);
            e.Handled = true;
        }

        // ── Clipboard and buttons ────────────────────────────────────────

        private void BtnGetClipboard_Click(object sender, RoutedEventArgs e) => SendInput(InputClipboardGet);

        private async void BtnSendClipboard_Click(object sender, RoutedEventArgs e)
        {
            string text;
            try { text = Clipboard.GetText(); } catch { return; }
            var data = new byte[1 + Encoding.UTF8.GetByteCount(text)];
            data[0] = InputClipboardSet;
            Encoding.UTF8.GetBytes(text, 0, text.Length, data, 1);
            await SendInputAsync(data);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}

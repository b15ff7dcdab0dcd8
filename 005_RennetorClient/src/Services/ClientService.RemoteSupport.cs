using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Client.Services;

/// <summary>
/// The kiosk's side of remote support, as the Admin's windows and the server's relays
/// expect it. Each session is asked for direct or relayed: direct opens a listener on a free port,
/// tells the Admin the port through the server and serves one connection (file transfer: the
/// session token line, screen share: "RENNETOR_SCREEN", each answered "OK"), then carries the
/// same NetworkHelper messages the relay carries. Voice is played by VoiceChatService, which the
/// view model joins to VoiceChatRequested, VoiceFrameReceived and VoiceActiveChanged.
/// </summary>
public partial class ClientService
{
    /// <summary>The Admin asks for a call; true for the relay, false for a direct listener.</summary>
    public event Action<bool>? VoiceChatRequested;
    /// <summary>A relayed frame of the Admin's microphone (16 kHz mono 16-bit PCM).</summary>
    public event Action<byte[]>? VoiceFrameReceived;

    /// <summary>The direct voice listener's port, passed on to the Admin with this PC's address.</summary>
    public Task SendVoiceChatPortAsync(int port) => Send(MessageType.VoiceChatPort, new { Port = port });

    private FileTransferAgent? _fileTransfer;
    private TcpListener? _fileTransferListener;
    private CancellationTokenSource? _fileTransferCts;
    private TcpListener? _screenListener;
    private CancellationTokenSource? _screenCts;

    /// <summary>The remote-support messages HandleMessage does not route itself.</summary>
    private void HandleRemoteSupport(NetworkMessage msg)
    {
        switch (msg.Type)
        {
            case MessageType.VoiceFrameToClient:
                VoiceFrameReceived?.Invoke(Convert.FromBase64String(Str(Obj(msg), "Data") ?? "")); break;
            case MessageType.RequestScreenShare:
                StartScreenShare(Bool(Obj(msg), "RelayMode")); break;
            case MessageType.StopScreenShare:
                StopScreenShare(); break;
            case MessageType.RemoteInput:
                ApplyRemoteInput(Convert.FromBase64String(Str(Obj(msg), "Data") ?? ""), Send); break;
            case MessageType.RequestFileTransferSession:
                {
                    var o = Obj(msg);
                    StartFileTransfer(Bool(o, "RelayMode"), Str(o, "SessionToken") ?? "");
                    break;
                }
            case MessageType.StopFileTransferSession:
                StopFileTransfer(); break;
            case MessageType.FileTransferRequest:
                _fileTransfer?.HandleAsync(msg.GetPayload<FileTransferEnvelope>()!); break;
        }
    }

    // =========================
    // FILE TRANSFER
    // =========================

    /// <summary>
    /// Relay: replies go back through the server and the Admin is told the session is ready.
    /// Direct: the Admin is given a port for one connection that must open with the token.
    /// </summary>
    private void StartFileTransfer(bool relay, string token)
    {
        StopFileTransfer();
        if (relay)
        {
            _fileTransfer = new FileTransferAgent(env =>
                Send(MessageType.FileTransferResponse, new { env.RequestId, env.Op, env.Payload }));
            _ = Send(MessageType.FileTransferSessionReady, new { });
            return;
        }
        var cts = _fileTransferCts = new CancellationTokenSource();
        var listener = _fileTransferListener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        _ = Task.Run(() => ServeFileTransferAsync(listener, token, cts.Token));
        _ = Send(MessageType.FileTransferPort, new { Port = ((IPEndPoint)listener.LocalEndpoint).Port });
    }

    private async Task ServeFileTransferAsync(TcpListener listener, string token, CancellationToken ct)
    {
        try
        {
            using var tcp = await listener.AcceptTcpClientAsync(ct);
            listener.Stop();
            using var closing = ct.Register(() => tcp.Close());
            var stream = tcp.GetStream();
            if (token.Length == 0 || await ReadLineAsync(stream, ct) != token) return;
            await stream.WriteAsync(Encoding.ASCII.GetBytes("OK\n"), ct);

            var writeLock = new SemaphoreSlim(1, 1);
            using var agent = new FileTransferAgent(async env =>
            {
                await writeLock.WaitAsync();
                try { await NetworkHelper.SendMessageAsync(stream, NetworkMessage.Create(MessageType.FileTransferResponse, env)); }
                finally { writeLock.Release(); }
            });
            while (await NetworkHelper.ReceiveMessageAsync(stream) is { } msg)
            {
                if (msg.Type != MessageType.FileTransferRequest) continue;
                try { _ = agent.HandleAsync(msg.GetPayload<FileTransferEnvelope>()!); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        finally { try { listener.Stop(); } catch { } }
    }

    private void StopFileTransfer()
    {
        _fileTransferCts?.Cancel();
        try { _fileTransferListener?.Stop(); } catch { }
        _fileTransfer?.Dispose();
        _fileTransfer = null;
        _fileTransferListener = null;
        _fileTransferCts = null;
    }

    /// <summary>One ASCII line of at most 64 bytes, without its line break.</summary>
    private static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var buf = new byte[64];
        int total = 0;
        while (total < buf.Length)
        {
            int n = await stream.ReadAsync(buf.AsMemory(total, 1), ct);
            if (n == 0 || buf[total] == '\n') break;
            total += n;
        }
        return Encoding.ASCII.GetString(buf, 0, total).Trim();
    }

    // =========================
    // SCREEN SHARE
    // =========================

    /// <summary>Time between two captured frames.</summary>
    private const int ScreenFrameIntervalMs = 200;

    private void StartScreenShare(bool relay)
    {
        StopScreenShare();
        var cts = _screenCts = new CancellationTokenSource();
        if (relay)
        {
            // Capturing ends with the server connection, as the server ends the watch then.
            _ = Task.Run(() => StreamScreenAsync(m => IsConnected ? Send(m) : throw new IOException("Disconnected."), cts.Token));
            return;
        }
        var listener = _screenListener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        _ = Task.Run(() => ServeScreenShareAsync(listener, cts.Token));
        _ = Send(MessageType.ScreenSharePort, new { Port = ((IPEndPoint)listener.LocalEndpoint).Port });
    }

    /// <summary>Frames go out on the link while the Admin's input (and clipboard asks) come in on it.</summary>
    private async Task ServeScreenShareAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            using var tcp = await listener.AcceptTcpClientAsync(ct);
            listener.Stop();
            using var closing = ct.Register(() => tcp.Close());
            var stream = tcp.GetStream();
            if (await ReadLineAsync(stream, ct) != "RENNETOR_SCREEN") return;
            await stream.WriteAsync(Encoding.ASCII.GetBytes("OK\n"), ct);

            var writeLock = new SemaphoreSlim(1, 1);
            async Task Write(NetworkMessage m)
            {
                await writeLock.WaitAsync();
                try { await NetworkHelper.SendMessageAsync(stream, m); }
                finally { writeLock.Release(); }
            }
            _ = Task.Run(() => StreamScreenAsync(Write, ct));
            while (await NetworkHelper.ReceiveMessageAsync(stream) is { } msg)
                if (msg.Type == MessageType.RemoteInput)
                    ApplyRemoteInput(Convert.FromBase64String(Str(Obj(msg), "Data") ?? ""), Write);
        }
        catch (Exception) { }
        finally { try { listener.Stop(); } catch { } }
    }

    private static async Task StreamScreenAsync(Func<NetworkMessage, Task> send, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var jpeg = CaptureScreenJpeg();
                if (jpeg != null)
                    await send(NetworkMessage.Create(MessageType.ScreenFrame, new { Base64 = Convert.ToBase64String(jpeg) }));
                await Task.Delay(ScreenFrameIntervalMs, ct);
            }
        }
        catch (Exception) { }
    }

    private void StopScreenShare()
    {
        _screenCts?.Cancel();
        try { _screenListener?.Stop(); } catch { }
        _screenCts = null;
        _screenListener = null;
    }

    // ── Remote input ──
    // One event per RemoteInput: a kind byte, then little-endian Int32 arguments, or UTF-8 text for
    // the clipboard. The Admin writes it in RemoteDesktopWindow.SendInput. Pointer positions are
    // 0–65535 across the primary screen, the frame the capture shows.
    private const byte InputMouseMove = 1, InputMouseDown = 2, InputMouseUp = 3, InputWheel = 4,
        InputKeyDown = 5, InputKeyUp = 6, InputClipboardGet = 7, InputClipboardSet = 8;

    /// <summary>Clipboard text is answered with RemoteClipboardResult on the link the ask came by.</summary>
    private void ApplyRemoteInput(byte[] data, Func<NetworkMessage, Task> reply)
    {
        if (data.Length == 0) return;
        using var reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
        switch (data[0])
        {
            case InputMouseMove:
                SendMouse(reader.ReadInt32(), reader.ReadInt32(), 0, 0); break;
            case InputMouseDown:
            case InputMouseUp:
                {
                    int button = reader.ReadInt32(), x = reader.ReadInt32(), y = reader.ReadInt32();
                    // Left, right, middle: down flags 0x02, 0x08, 0x20; each up flag is twice its down flag.
                    uint down = button switch { 1 => 0x0008u, 2 => 0x0020u, _ => 0x0002u };
                    SendMouse(x, y, data[0] == InputMouseDown ? down : down * 2, 0);
                    break;
                }
            case InputWheel:
                SendWheel(reader.ReadInt32()); break;
            case InputKeyDown:
            case InputKeyUp:
                SendKey((ushort)reader.ReadInt32(), data[0] == InputKeyUp); break;
            case InputClipboardGet:
                _ = reply(NetworkMessage.Create(MessageType.RemoteClipboardResult, new { Text = GetClipboardText() ?? "" })); break;
            case InputClipboardSet:
                SetClipboardText(Encoding.UTF8.GetString(data, 1, data.Length - 1)); break;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeybdInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion U; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    private static void Inject(Input input)
    {
        try { SendInput(1, new[] { input }, Marshal.SizeOf<Input>()); }
        catch { }
    }

    /// <summary>Moves to the absolute point (MOVE | ABSOLUTE), with any button flags in the same event.</summary>
    private static void SendMouse(int x, int y, uint buttonFlags, uint data)
        => Inject(new Input { Type = 0, U = { Mouse = new MouseInput { Dx = x, Dy = y, MouseData = data, Flags = 0x0001 | 0x8000 | buttonFlags } } });

    private static void SendWheel(int delta)
        => Inject(new Input { Type = 0, U = { Mouse = new MouseInput { MouseData = unchecked((uint)delta), Flags = 0x0800 } } });

    private static void SendKey(ushort vk, bool up)
        => Inject(new Input { Type = 1, U = { Keyboard = new KeybdInput { Vk = vk, Flags = up ? 0x0002u : 0u } } });

    // ── Clipboard (CF_UNICODETEXT) ──
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr data);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr mem);

    private const uint CfUnicodeText = 13;

    private static string? GetClipboardText()
    {
        try
        {
            if (!OpenClipboard(IntPtr.Zero)) return null;
            try
            {
                var handle = GetClipboardData(CfUnicodeText);
                if (handle == IntPtr.Zero) return null;
                var ptr = GlobalLock(handle);
                try { return Marshal.PtrToStringUni(ptr); }
                finally { GlobalUnlock(handle); }
            }
            finally { CloseClipboard(); }
        }
        catch { return null; }
    }

    /// <summary>The clipboard owns the memory once SetClipboardData succeeds.</summary>
    private static void SetClipboardText(string text)
    {
        try
        {
            if (!OpenClipboard(IntPtr.Zero)) return;
            try
            {
                EmptyClipboard();
                var bytes = Encoding.Unicode.GetBytes(text + "\0");
                var handle = GlobalAlloc(0x0002, (UIntPtr)bytes.Length);   // GMEM_MOVEABLE
                var ptr = GlobalLock(handle);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                GlobalUnlock(handle);
                SetClipboardData(CfUnicodeText, handle);
            }
            finally { CloseClipboard(); }
        }
        catch { }
    }
}

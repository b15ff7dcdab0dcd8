/*
 * Opens an admin session. It cancels and closes any earlier session, connects over TCP with
 * keep-alive, wraps the socket in TLS, sends one AdminConnect login message and reads one reply.
 * On success it records CanManageGroups and IsConnected, creates a fresh cancellation source and
 * starts the receive, keep-alive and update-report loops. Otherwise it raises Error and returns
 * Failed or RequiresConfirmation. Exceptions are caught, close the socket and return Failed
 * instead of propagating.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rennetor.Shared.Network;

namespace Rennetor.Admin.Services;

public partial class AdminService
{
    // ── Connect / Disconnect ───────────────────────────────────────────
    public async Task<AdminConnectResult> ConnectAsync(string host, int port, string username, string password, string deviceId = "", bool forceDisconnect = false, bool requestViewAll = false)
    {
        // Clean up any previous connection / background tasks
        _cts?.Cancel();
        // Close errors are swallowed so a broken old socket cannot stop the new attempt.
        try { _tcp?.Close(); } catch { }

        try
        {
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(host, port);

            // Enable OS-level TCP keep-alive
            _tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Three 4-byte unsigned fields in the layout KeepAliveValues expects: on flag, idle
            // time, probe interval.
            byte[] keepAlive = new byte[12];
            BitConverter.GetBytes(1u).CopyTo(keepAlive, 0);       // enable
            BitConverter.GetBytes(30_000u).CopyTo(keepAlive, 4);  // idle before probe: 30s
            BitConverter.GetBytes(5_000u).CopyTo(keepAlive, 8);   // interval between probes: 5s
            _tcp.Client.IOControl(IOControlCode.KeepAliveValues, keepAlive, null);

            var networkStream = _tcp.GetStream();
            bool leaveOpen    = false;
            // The certificate is accepted only when validation reports no policy errors. The chain
            // policy below still lets an unknown root authority pass and skips revocation checks
            // and certificate downloads. With leaveOpen false, disposing the SslStream also
            // disposes the network stream.
            var sslStream = new SslStream(networkStream, leaveOpen, (_, _, _, errors) => errors == SslPolicyErrors.None);
            await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost              = "rennetor-server",
                EnabledSslProtocols     = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateChainPolicy  = new X509ChainPolicy
                {
                    RevocationMode            = X509RevocationMode.NoCheck,
                    VerificationFlags         = X509VerificationFlags.AllowUnknownCertificateAuthority,
                    DisableCertificateDownloads = true
                }
            });
            // The stream is stored only after the handshake succeeds.
            _stream = sslStream;

            var msg = NetworkMessage.Create(MessageType.AdminConnect,
                new
                {
                    Username        = username,
                    Password        = password,
                    DeviceId        = deviceId,
                    ForceDisconnect = forceDisconnect,
                    RequestViewAll  = requestViewAll
                });
            await NetworkHelper.SendMessageAsync(_stream, msg);

            // Replies larger than this limit are not accepted by ReceiveMessageAsync.
            const int maxResponseBytes = 16 * 1024 * 1024; // 16 MB
            var response = await NetworkHelper.ReceiveMessageAsync(_stream, maxResponseBytes);
            // Logs at most the first 40 payload characters; a null payload skips Substring.
            ConnLog($"ConnectAsync: response type={response?.Type} payloadStart={response?.Payload?.Substring(0, Math.Min(40, response.Payload?.Length ?? 0))}");
            // A null reply returns Failed without raising Error.
            if (response is null) return AdminConnectResult.Failed;

            // A missing payload parses as an empty object; the bool cast of its absent Success
            // then throws and ends in the catch below.
            var doc = JsonConvert.DeserializeObject<dynamic>(response.Payload ?? "{}");
            if ((bool)doc!.Success)
            {
                // An absent flag counts as false.
                CanManageGroups = doc.CanManageUserGroups != null
                    && (bool)doc.CanManageUserGroups;
                IsConnected = true;
                // The new source is created before the loops start, so they run under this
                // session's token; the tasks are not awaited.
                _cts = new CancellationTokenSource();
                _ = Task.Run(RunReceiveLoopAsync);
                _ = Task.Run(KeepAliveLoopAsync);
                _ = Task.Run(ReportJustUpdatedAsync);
                return AdminConnectResult.Success;
            }

            // A conflict tells the caller to retry with forceDisconnect set.
            bool requiresConfirmation = doc.DeviceConflict != null && (bool)doc.DeviceConflict;

            Error?.Invoke((string)doc.Message);
            return requiresConfirmation ? AdminConnectResult.RequiresConfirmation : AdminConnectResult.Failed;
        }
        catch (Exception ex)
        {
            // Any failure after the socket is created leaves _tcp null.
            try { _tcp?.Close(); } catch { }
            _tcp = null;
            ConnLog($"ConnectAsync EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            Error?.Invoke(ex.Message);
            return AdminConnectResult.Failed;
        }
    }
}

/// <summary>The outcome of <see cref="AdminService.ConnectAsync"/>.</summary>
public enum AdminConnectResult
{
    Success,
    Failed,
    /// <summary>Another session holds this device ID; connecting again with forceDisconnect takes it over.</summary>
    RequiresConfirmation
}

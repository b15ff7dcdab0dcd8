using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Newtonsoft.Json;

namespace Rennetor.Admin.Services;

public partial class AdminService : IDisposable
{
    /// <summary>
    /// Defaults that apply until a private setter in this class changes them.
    /// </summary>
    public string CurrentCurrencyCode { get; private set; } = "IRT";
    public string CurrentLanguageCode { get; private set; } = "en";
    public string CurrentCalendarSystem { get; private set; } = "Christian";

    CancellationTokenSource _cts = new();
    /// <summary>
    /// Count 1 lets only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _updateLock = new object();
    private readonly Dictionary<string, FileStream> _updateStreams = new();

    /// <summary>Raised by the older update pipeline when nothing is left to download or the updater was started.</summary>
    public event Action? UpdateFinished;

    /// <summary>
    /// Ends the connection and its loops without raising Disconnected, and closes any half-written
    /// update files.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        IsConnected = false;
        try { _tcp?.Close(); } catch { }
        _tcp = null;
        _stream = null;
        lock (_updateLock)
        {
            foreach (var fs in _updateStreams.Values)
                try { fs.Dispose(); } catch { }
            _updateStreams.Clear();
        }
    }
}

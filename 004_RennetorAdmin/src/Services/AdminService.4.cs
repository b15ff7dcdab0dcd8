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
}

/*
 * Runs the admin client's self-update and sends its requests to the server. An update manifest
 * resets the shared staging state: the staging directory, the expected and completed file
 * counters, and the map of open per-file streams. It then counts the local files whose SHA-256
 * differs from the server's. Base64 chunks that arrive later are written under _updateLock into
 * files in the staging directory. Once enough files finish, applying the update starts. A chunk
 * that comes before any manifest is ignored, because no staging directory is set yet. Every
 * request method builds a typed NetworkMessage with an anonymous or model payload and hands it to
 * Send, which takes one writer at a time.
 */
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Text.Json;
using Rennetor.Shared;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Admin.Services;

public partial class AdminService
{
    /// <summary>
    /// A non-zero count makes this method return and wait for chunks to finish the update. Only a
    /// count of zero ends the update here. The staging name has one-second resolution and includes
    /// the local time.
    /// </summary>
    private async System.Threading.Tasks.Task HandleUpdateManifest(NetworkMessage msg)
    {
        // Clear leftover dirs and prepare a fresh staging directory
        var tempBase = System.IO.Path.GetTempPath();
        // Removes every staging folder matching the prefix, including folders left by earlier
        // runs. A folder that can't be deleted, for example because a file in it is still open, is
        // skipped so the new update can continue.
        foreach (var old in System.IO.Directory.GetDirectories(tempBase, "Rennetor_Admin_update_*"))
            try { System.IO.Directory.Delete(old, recursive: true); } catch { }

        // The directory is not created here; the chunk handler creates it on first use. Setting
        // this field non-null is what lets chunk handling proceed.
        _updateStagingDir    = System.IO.Path.Combine(
            tempBase,
            $"Rennetor_Admin_update_{DateTime.Now:yyyyMMddHHmmss}");
        _updateFilesExpected = 0;
        _updateFilesComplete = 0;
        // Without clearing, a stream left over from an earlier manifest under the same RelPath
        // would keep taking later chunks.
        lock (_updateLock) { _updateStreams.Clear(); }

        // Parsed as a dynamic Newtonsoft object. Files must be an array whose items carry RelPath
        // and CheckSum.
        var manifest = JsonConvert.DeserializeObject<dynamic>(msg.Payload ?? "{}")!;
        var files    = (IEnumerable<dynamic>)manifest.Files!;

        // Count files whose local checksum differs from the server's
        foreach (var f in files)
        {
            var relPath  = (string)f.RelPath!;
            var checkSum = (string)f.CheckSum!;
            // Each relative path is resolved against the folder of the running executable, not the
            // working directory.
            var exeDir   = System.IO.Path.GetDirectoryName(Environment.ProcessPath!)!;
            // Server paths use forward slashes; for example "plugins/a.dll" becomes
            // "plugins\a.dll" on Windows.
            var relNorm  = relPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
            var localPath = System.IO.Path.Combine(exeDir, relNorm);
            // The string comparison is ordinal and case-sensitive, so the server's checksum must
            // be lowercase hex, the form ComputeLocalChecksum returns. A missing local file always
            // counts as changed.
            bool changed = !System.IO.File.Exists(localPath)
                        || ComputeLocalChecksum(localPath) != checkSum;
            // Only a count is kept, not which files changed. Completion is therefore judged by how
            // many files finish, whatever their names.
            if (changed) _updateFilesExpected++;
        }

        // With nothing to download, the UI is told immediately, and the running assembly version
        // goes back to the server in a ModuleUpdated message.
        if (_updateFilesExpected == 0)
        {
            UpdateStatusChanged?.Invoke("Already up to date.");
            UpdateFinished?.Invoke();
            await Send(NetworkMessage.Create(MessageType.ModuleUpdated, new { Version = CurrentVersionString() }));
        }
    }

    /// <summary>
    /// Each message carries one chunk: RelPath, ChunkIndex, TotalChunks and base64 Data. Chunk 0
    /// creates or truncates the staged file, and every later chunk is appended in arrival order.
    /// Indexes are only checked against 0 and the last index, so chunks must arrive in order.
    /// Progress events are raised after the lock is released.
    /// </summary>
    private void HandleUpdateFileChunk(NetworkMessage msg)
    {
        // Declared outside the try so the catch can close the stream of the file that failed.
        var updateFile = "";
        try
        {
            var chunk      = JsonConvert.DeserializeObject<dynamic>(msg.Payload ?? "{}")!;
            updateFile     = (string)chunk.RelPath!;
            int chunkIdx   = (int)chunk.ChunkIndex!;
            int totalChunk = (int)chunk.TotalChunks!;
            string data    = (string)chunk.Data!;

            // These values are copied out under the lock so the events below can fire without
            // holding it.
            int fileDone = 0, fileLeft = 0; bool wasLast = false;

            lock (_updateLock)
            {
                if (_updateStagingDir == null) return;

                // The staged path must start with the staging root plus a trailing separator. With
                // root "C:\Temp\Rennetor_Admin_update_X\", a RelPath of "../x.dll" resolves to
                // "C:\Temp\x.dll" and the chunk is dropped. The separator also stops a sibling
                // folder such as "..._X2" from matching.
                var stagingRoot = System.IO.Path.GetFullPath(_updateStagingDir);
                if (!System.IO.Path.EndsInDirectorySeparator(stagingRoot))
                    stagingRoot += System.IO.Path.DirectorySeparatorChar;
                var stagedPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(stagingRoot,
                    updateFile.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                if (!stagedPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase)) return;
                // Creates the staging directory and any subfolder of the file on demand.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(stagedPath)!);

                // First chunk: open the staging file
                if (chunkIdx == 0)
                {
                    // A repeated chunk 0 for the same file closes the old stream, and the file
                    // starts over with FileMode.Create.
                    if (_updateStreams.TryGetValue(updateFile, out var existing))
                    { existing.Dispose(); _updateStreams.Remove(updateFile); }

                    _updateStreams[updateFile] = new System.IO.FileStream(
                        stagedPath, System.IO.FileMode.Create,
                        System.IO.FileAccess.Write, System.IO.FileShare.None);
                }

                // Chunks for a file with no open stream are dropped silently. That happens when
                // chunk 0 never came or the file has already completed.
                if (_updateStreams.TryGetValue(updateFile, out var fs))
                {
                    // Bad base64 throws FormatException. The catch then closes and forgets this
                    // file's stream, so its later chunks are ignored until a new chunk 0 arrives.
                    var bytes = Convert.FromBase64String(data);
                    fs.Write(bytes, 0, bytes.Length);

                    // The last chunk is found by index alone. With TotalChunks 3 the file closes
                    // on index 2, and with TotalChunks 1 a single message opens, writes and closes
                    // it.
                    if (chunkIdx == totalChunk - 1)
                    {
                        fs.Flush();
                        fs.Dispose();
                        _updateStreams.Remove(updateFile);
                        _updateFilesComplete++;
                        fileDone       = _updateFilesComplete;
                        fileLeft       = _updateFilesExpected;
                        // With 4 files expected, the fourth completion sets wasLast.
                        wasLast        = _updateFilesComplete >= _updateFilesExpected;
                        // The returned task is discarded, so this handler returns while the update
                        // is still being applied.
                        if (wasLast) _ = ApplyUpdateAndRestart();
                    }
                }
            }

            // fileLeft stays 0 unless this chunk finished a file, so progress moves only per
            // completed file. For 3 of 4 files, 300 / 4 gives 75. The long cast keeps the
            // multiplication from overflowing int.
            if (fileLeft > 0)
            {
                UpdateDownloadProgress?.Invoke((int)((long)fileDone * 100 / fileLeft));
                if (wasLast) UpdateStatusChanged?.Invoke("Installing update, restarting...");
            }
        }
        catch (Exception)
        {
            // All exceptions are swallowed. If parsing failed before RelPath was read, no stream
            // is known, so there is nothing to close.
            if (!string.IsNullOrEmpty(updateFile))
                lock (_updateLock)
                {
                    if (_updateStreams.TryGetValue(updateFile, out var fs))
                    { fs.Dispose(); _updateStreams.Remove(updateFile); }
                }
        }
    }

    /// <summary>
    /// Starts Updater.exe with the staging directory, install folder, executable path and process
    /// id. It also passes the server address, port and username as flag pairs. UpdateFinished is
    /// raised whether or not the launch succeeded.
    /// </summary>
    private async System.Threading.Tasks.Task LaunchUpdaterAndExit()
    {
        // All files already staged — just launch the updater
        try
        {
            await System.Threading.Tasks.Task.Delay(200);

            var exeDir  = System.IO.Path.GetDirectoryName(Environment.ProcessPath!)!;
            var myPath  = Environment.ProcessPath!;
            var myPid   = Environment.ProcessId;

            // The first four arguments are positional. ArgumentList quotes each entry, so a path
            // or username containing spaces stays a single argument.
            var updaterArgs = new List<string>
            {
                _updateStagingDir!,
                exeDir,
                myPath,
                myPid.ToString(),
                "--server-ip",   App.ServerIp,
                "--server-port", App.Port.ToString(),
                "--username",    App.Username,
            };
            // The "runas" verb needs UseShellExecute and asks Windows to start the process
            // elevated, which shows a UAC prompt.
            var updaterStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "Updater.exe",
                UseShellExecute        = true,
                WorkingDirectory       = exeDir,
                Verb                   = "runas",
            };
            foreach (var arg in updaterArgs) updaterStartInfo.ArgumentList.Add(arg);
            System.Diagnostics.Process.Start(updaterStartInfo);
        }
        catch (Exception)
        {
            // fallback: let the user manually update
        }

        // Reached on success and on failure alike, because the catch above swallows launch errors,
        // including a declined elevation prompt.
        UpdateFinished?.Invoke();
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the form
    /// HandleUpdateManifest compares against. A file that can't be opened makes OpenRead throw.
    /// </summary>
    private static string ComputeLocalChecksum(string filePath)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var fs  = System.IO.File.OpenRead(filePath);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private static string CurrentVersionString()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version;
        return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
    }

    /// <summary>
    /// A call made while disconnected is dropped without error. _sendLock lets only one caller
    /// write at a time, so messages from concurrent requests can't interleave on the stream. A send
    /// failure raises Disconnected and is not rethrown, so the caller's task still completes
    /// normally.
    /// </summary>
    private async System.Threading.Tasks.Task Send(NetworkMessage msg)
    {
        if (!IsConnected || _stream is null) return;
        await _sendLock.WaitAsync();
        try   { await NetworkHelper.SendMessageAsync(_stream, msg); }
        catch { Disconnected?.Invoke(); }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// The setting is sent as a generic key/value pair with the fixed key "CalendarSystem".
    /// </summary>
    public System.Threading.Tasks.Task UpdateCalendarSettingAsync(string calSystem)
        => Send(NetworkMessage.Create(MessageType.UpdateSetting,
            new { Key = "CalendarSystem", Value = calSystem }));

    /// <summary>
    /// The methods below return a non-generic Task that completes once the request is written. Any
    /// data the server sends back arrives through message handling, not through these tasks.
    /// </summary>
    public System.Threading.Tasks.Task GetComputerListAsync()
        => Send(NetworkMessage.Create(MessageType.GetComputerList, new { }));

    public System.Threading.Tasks.Task GetProductListAsync()
        => Send(NetworkMessage.Create(MessageType.GetProducts, new { }));

    public System.Threading.Tasks.Task AdjustProductStockAsync(int productId, int delta)
        => Send(NetworkMessage.Create(MessageType.AdjustProductStock,
            new { ProductId = productId, Delta = delta }));

    public System.Threading.Tasks.Task GetProductGroupsAsync()
        => Send(NetworkMessage.Create(MessageType.GetProductGroups, new { }));

    /// <summary>
    /// The default window runs from two days ago to one day ahead of local now. Both ends use the
    /// "o" round-trip ISO 8601 format.
    /// </summary>
    public System.Threading.Tasks.Task GetStockReportHistoryAsync(DateTime? from = null, DateTime? to = null)
        => Send(NetworkMessage.Create(MessageType.GetStockReportHistory, new
        {
            From = (from ?? DateTime.Now.AddDays(-2)).ToString("o"),
            To   = (to   ?? DateTime.Now.AddDays(1)).ToString("o"),
        }));

    /// <summary>
    /// The dictionary itself is the payload, serialised as an object keyed by the integer keys.
    /// </summary>
    public System.Threading.Tasks.Task SubmitStockReportAsync(Dictionary<int, int> counts)
        => Send(NetworkMessage.Create(MessageType.SubmitStockReport, counts));

    public System.Threading.Tasks.Task GetRatesAsync()
        => Send(NetworkMessage.Create(MessageType.GetRates, new { }));

    public System.Threading.Tasks.Task GetMemberListAsync()
        => Send(NetworkMessage.Create(MessageType.GetMemberList, new { }));

    public System.Threading.Tasks.Task GetMemberAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.GetMember, new { MemberId = memberId }));

    public System.Threading.Tasks.Task GetOrCreateGuestMemberAsync(int computerNumber)
        => Send(NetworkMessage.Create(MessageType.GetOrCreateGuestMember, new { ComputerNumber = computerNumber }));

    public System.Threading.Tasks.Task GetBookingsAsync()
        => Send(NetworkMessage.Create(MessageType.GetBookings, new { }));

    // ---- Phase 2: Employees + UserGroups ------------------------------------
    public System.Threading.Tasks.Task GetEmployeesAsync()
        => Send(NetworkMessage.Create(MessageType.GetEmployees, new { }));

    public System.Threading.Tasks.Task GetUserGroupsAsync()
        => Send(NetworkMessage.Create(MessageType.GetUserGroups, new { }));

    // ---- Phase 3: App Categories + Apps ------------------------------------
    public System.Threading.Tasks.Task GetAppCategoriesAsync()
        => Send(NetworkMessage.Create(MessageType.GetAppCategories, new { }));

    public System.Threading.Tasks.Task GetAppsAsync()
        => Send(NetworkMessage.Create(MessageType.GetApps, new { }));

    // ---- Phase 4: Monitoring + Finance -------------------------------------

    public System.Threading.Tasks.Task GetTrafficStatsAsync()
        => Send(NetworkMessage.Create(MessageType.GetTrafficStats, new { }));

    /// <summary>
    /// SinceId asks only for entries after the given id, so repeated calls can fetch just the newer
    /// rows.
    /// </summary>
    public System.Threading.Tasks.Task GetTrafficStatsSinceAsync(int sinceId)
        => Send(NetworkMessage.Create(MessageType.GetTrafficStatsSince, new { SinceId = sinceId }));

    public System.Threading.Tasks.Task GetUnpaidSessionsAsync()
        => Send(NetworkMessage.Create(MessageType.GetUnpaidSessions, new { }));

    /// <summary>
    /// Every deduction defaults to zero and is passed through without any check on this side.
    /// </summary>
    public System.Threading.Tasks.Task MarkSessionPaidAsync(int id, int paymentMethodId = 0, decimal balanceToDeduct = 0m,
        decimal bonusToDeduct = 0m, decimal timeBalanceToDeduct = 0m, decimal unusedAmount = 0m)
        => Send(NetworkMessage.Create(MessageType.MarkSessionPaid,
            new { SessionId = id, PaymentMethodId = paymentMethodId, BalanceToDeduct = balanceToDeduct,
                  BonusToDeduct = bonusToDeduct, TimeBalanceToDeduct = timeBalanceToDeduct,
                  UnusedAmount = unusedAmount }));

    public System.Threading.Tasks.Task MarkSessionUnpaidAsync(int id)
        => Send(NetworkMessage.Create(MessageType.MarkSessionUnpaid, new { SessionId = id }));

    public System.Threading.Tasks.Task HideSessionAsync(int id)
        => Send(NetworkMessage.Create(MessageType.HideSession, new { SessionId = id }));

    public System.Threading.Tasks.Task VoidSessionAsync(int id, string reason = "")
        => Send(NetworkMessage.Create(MessageType.VoidSession, new { SessionId = id, Reason = reason }));

    /// <summary>
    /// Identifies the target member by id, whereas TransferGuestDebtToMemberAsync below identifies
    /// the destination by username.
    /// </summary>
    public System.Threading.Tasks.Task TransferDebtToMemberAsync(int sessionId, int memberId)
        => Send(NetworkMessage.Create(MessageType.TransferDebtToMember,
            new { SessionId = sessionId, MemberId = memberId }));

    public System.Threading.Tasks.Task DismissDebtorAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.DismissDebtor, new { MemberId = memberId }));

    public System.Threading.Tasks.Task GetDismissedDebtorsAsync()
        => Send(NetworkMessage.Create(MessageType.GetDismissedDebtors, new { }));

    public System.Threading.Tasks.Task TransferGuestDebtToMemberAsync(int guestMemberId, string destUsername)
        => Send(NetworkMessage.Create(MessageType.TransferGuestDebtToMember,
            new { GuestMemberId = guestMemberId, DestUsername = destUsername }));

    public System.Threading.Tasks.Task ResolveTimeCreditAsync(int sessionId)
        => Send(NetworkMessage.Create(MessageType.ResolveTimeCredit, new { SessionId = sessionId }));

    public System.Threading.Tasks.Task ResumeSessionAsync(int sessionId, int targetComputerNumber)
        => Send(NetworkMessage.Create(MessageType.ResumeSession, new { SessionId = sessionId, TargetComputerNumber = targetComputerNumber }));

    public System.Threading.Tasks.Task SetMemberMaxDebtAsync(int memberId, decimal maxDebt)
        => Send(NetworkMessage.Create(MessageType.SetMemberMaxDebt,
            new { MemberId = memberId, MaxDebt = maxDebt }));

    public System.Threading.Tasks.Task ChangeUsernameAsync(int memberId, string newUsername)
        => Send(NetworkMessage.Create(MessageType.ChangeUsername,
            new { MemberId = memberId, NewUsername = newUsername }));

    public System.Threading.Tasks.Task GetActivityLogsAsync()
        => Send(NetworkMessage.Create(MessageType.GetActivityLogs, new { }));

    /// <summary>
    /// Same incremental pattern as GetTrafficStatsSinceAsync, using the last log id already held.
    /// </summary>
    public System.Threading.Tasks.Task GetActivityLogsSinceAsync(int id)
        => Send(NetworkMessage.Create(MessageType.GetActivityLogsSince, new { SinceId = id }));

    /// <summary>
    /// The DateTimes are passed as values, not pre-formatted with "o" as the other range requests
    /// are, so their wire format depends on NetworkMessage.Create.
    /// </summary>
    public System.Threading.Tasks.Task GetActivityLogsInRangeAsync(DateTime from, DateTime to)
        => Send(NetworkMessage.Create(MessageType.GetActivityLogsInRange, new { From = from, To = to }));

    /// <summary>
    /// Returns at most limit sessions, 10 by default.
    /// </summary>
    public System.Threading.Tasks.Task GetMemberSessionsAsync(int memberId, int limit = 10)
        => Send(NetworkMessage.Create(MessageType.GetMemberSessions, new { MemberId = memberId, Limit = limit }));

    public System.Threading.Tasks.Task GetUserSessionAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.GetUserSession, new { MemberId = memberId }));

    public System.Threading.Tasks.Task RefreshUserSessionAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.RefreshUserSession, new { MemberId = memberId }));

    // ---- Offers ----
    public System.Threading.Tasks.Task GetOfferPackagesAsync()
        => Send(NetworkMessage.Create(MessageType.GetOfferPackages, new { }));

    /// <summary>
    /// hideConsumed is sent as a flag and left to the server to apply.
    /// </summary>
    public System.Threading.Tasks.Task GetMemberOffersAsync(int memberId, int limit = 10, bool hideConsumed = false)
        => Send(NetworkMessage.Create(MessageType.GetMemberOffers, new { MemberId = memberId, Limit = limit, HideConsumed = hideConsumed }));

    public System.Threading.Tasks.Task AssignOfferToMemberAsync(int memberId, int packageId, int paymentMethodId)
        => Send(NetworkMessage.Create(MessageType.AssignOfferToMember, new { MemberId = memberId, OfferPackageId = packageId, PaymentMethodId = paymentMethodId }));

    /// <summary>
    /// The whole OfferPackage object is the payload, as in the update call below.
    /// </summary>
    public System.Threading.Tasks.Task AddOfferPackageAsync(OfferPackage pkg)
        => Send(NetworkMessage.Create(MessageType.AddOfferPackage, pkg));

    public System.Threading.Tasks.Task UpdateOfferPackageAsync(OfferPackage pkg)
        => Send(NetworkMessage.Create(MessageType.UpdateOfferPackage, pkg));

    public System.Threading.Tasks.Task DeleteOfferPackageAsync(int id)
        => Send(NetworkMessage.Create(MessageType.DeleteOfferPackage, new { Id = id }));

    public System.Threading.Tasks.Task VoidMemberOfferAsync(int memberOfferId, int memberId, string reason = "")
        => Send(NetworkMessage.Create(MessageType.VoidMemberOffer, new { MemberOfferId = memberOfferId, MemberId = memberId, Reason = reason }));

    /// <summary>
    /// Only one balance deduction is sent here, with no bonus or discount fields, unlike
    /// MarkProductPaidAsync.
    /// </summary>
    public System.Threading.Tasks.Task MarkOfferPaidAsync(int memberOfferId, int paymentMethodId, decimal balanceToDeduct = 0m)
        => Send(NetworkMessage.Create(MessageType.MarkOfferPaid, new { MemberOfferId = memberOfferId, PaymentMethodId = paymentMethodId, BalanceToDeduct = balanceToDeduct }));

    public System.Threading.Tasks.Task GetGiftRequestsAsync()
        => Send(NetworkMessage.Create(MessageType.GetGiftRequests, new { }));

    public System.Threading.Tasks.Task ApproveGiftRequestAsync(int giftRequestId)
        => Send(NetworkMessage.Create(MessageType.ApproveGiftRequest, new { GiftRequestId = giftRequestId }));

    public System.Threading.Tasks.Task RejectGiftRequestAsync(int giftRequestId, string reason)
        => Send(NetworkMessage.Create(MessageType.RejectGiftRequest, new { GiftRequestId = giftRequestId, Reason = reason }));

    public System.Threading.Tasks.Task GetOfferAnalyticsAsync()
        => Send(NetworkMessage.Create(MessageType.GetOfferAnalytics, new { }));

    /// <summary>
    /// A null appId is sent as null rather than left out of the payload.
    /// </summary>
    public System.Threading.Tasks.Task GetLeaderboardReportAsync(DateTime from, DateTime to, int? appId = null)
        => Send(NetworkMessage.Create(MessageType.GetLeaderboard, new { From = from.ToString("o"), To = to.ToString("o"), AppId = appId }));

    /// <summary>
    /// The discount fields are optional. A null DiscountOfferId is sent as null.
    /// </summary>
    public System.Threading.Tasks.Task MarkProductPaidAsync(int memberId, int productId, int paymentMethodId,
        decimal balanceToDeduct = 0m, decimal bonusToDeduct = 0m, decimal discountToDeduct = 0m, int? discountOfferId = null)
        => Send(NetworkMessage.Create(MessageType.MarkProductPaid,
            new { MemberId = memberId, ProductId = productId, PaymentMethodId = paymentMethodId,
                  BalanceToDeduct = balanceToDeduct, BonusToDeduct = bonusToDeduct,
                  DiscountToDeduct = discountToDeduct, DiscountOfferId = discountOfferId }));

    public System.Threading.Tasks.Task VoidProductAsync(int memberId, int productId, string reason = "")
        => Send(NetworkMessage.Create(MessageType.VoidProduct,
            new { MemberId = memberId, ProductId = productId, Reason = reason }));

    /// <summary>
    /// Days, Limit and Offset page through the logs. For example, offset 10 with limit 10 asks for
    /// the second page of ten.
    /// </summary>
    public System.Threading.Tasks.Task GetMemberLogsAsync(int memberId, int days = 30, int limit = 10, int offset = 0)
        => Send(NetworkMessage.Create(MessageType.GetMemberLogs,
            new { MemberId = memberId, Days = days, Limit = limit, Offset = offset }));

    public System.Threading.Tasks.Task GetFinancialAsync(DateTime from, DateTime to)
        => Send(NetworkMessage.Create(MessageType.GetFinancialSummary,
            new { From = from.ToString("o"), To = to.ToString("o") }));

    public System.Threading.Tasks.Task GetProductRequestsAsync()
        => Send(NetworkMessage.Create(MessageType.GetProductRequests, new { }));

    public System.Threading.Tasks.Task GetPaymentMethodsAsync()
        => Send(NetworkMessage.Create(MessageType.GetPaymentMethods, new { }));

    // ---- Phase 5: Settings ---------------------------------------------------
    public System.Threading.Tasks.Task GetSettingsAsync()
        => Send(NetworkMessage.Create(MessageType.GetSettings, new { }));

    // ---- Phase 5B: Pricing Profiles ---------------------------------------------
    public System.Threading.Tasks.Task GetPricingProfilesAsync()
        => Send(NetworkMessage.Create(MessageType.GetPricingProfiles, new { }));

    /// <summary>
    /// A single save message carries the whole profile.
    /// </summary>
    public System.Threading.Tasks.Task SavePricingProfileAsync(PricingProfile p)
        => Send(NetworkMessage.Create(MessageType.SavePricingProfile, p));

    public System.Threading.Tasks.Task DeletePricingProfileAsync(int id)
        => Send(NetworkMessage.Create(MessageType.DeletePricingProfile, new { Id = id }));

    // ---- Phase 5C: Daily Cap Rules ----------------------------------------------
    public System.Threading.Tasks.Task GetDailyCapRulesAsync()
        => Send(NetworkMessage.Create(MessageType.GetDailyCapRules, new { }));

    /// <summary>
    /// Like SavePricingProfileAsync, the whole rule object is the payload.
    /// </summary>
    public System.Threading.Tasks.Task SaveDailyCapRuleAsync(DailyCapRule rule)
        => Send(NetworkMessage.Create(MessageType.SaveDailyCapRule, rule));

    public System.Threading.Tasks.Task DeleteDailyCapRuleAsync(int id)
        => Send(NetworkMessage.Create(MessageType.DeleteDailyCapRule, new { Id = id }));

    /// <summary>
    /// n maps to ComputerNumber, m to Minutes and pmId to PaymentMethodId. The session defaults to
    /// one player without bypassing guest debt.
    /// </summary>
    public System.Threading.Tasks.Task StartPrepaidPaidSessionAsync(
        int n, int m, int pmId, int playerCount = 1, bool bypassGuestDebt = false)
        => Send(NetworkMessage.Create(MessageType.StartPrepaidPaid,
            new { ComputerNumber = n, Minutes = m, PaymentMethodId = pmId,
                  PlayerCount = playerCount, BypassGuestDebt = bypassGuestDebt }));

    /// <summary>
    /// Same payload as StartPrepaidPaidSessionAsync without PaymentMethodId.
    /// </summary>
    public System.Threading.Tasks.Task StartPrepaidSessionAsync(int n, int m, int playerCount = 1,
        bool bypassGuestDebt = false)
        => Send(NetworkMessage.Create(MessageType.StartPrepaidSession,
            new { ComputerNumber = n, Minutes = m, PlayerCount = playerCount,
                  BypassGuestDebt = bypassGuestDebt }));

    /// <summary>
    /// A session without a member id or username is sent with MemberName "Guest", MemberId null and
    /// Username null.
    /// </summary>
    public System.Threading.Tasks.Task StartPostpaidSessionAsync(
        int n, string name = "Guest", int? mId = null,
        int playerCount = 1, bool bypassGuestDebt = false, string? username = null)
        => Send(NetworkMessage.Create(MessageType.StartPostpaidSession,
            new { ComputerNumber = n, MemberName = name, MemberId = mId, PlayerCount = playerCount,
                  BypassGuestDebt = bypassGuestDebt, Username = username }));

    /// <summary>
    /// Identifies the session only by its computer number.
    /// </summary>
    public System.Threading.Tasks.Task StopSessionAsync(int n)
        => Send(NetworkMessage.Create(MessageType.StopSession, new { ComputerNumber = n }));
}

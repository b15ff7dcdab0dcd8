/*
 * Pushes configuration and state from the database to connected sockets: daily cap rule lists to
 * admins, security profiles by device type or by computer, client theme, currency, language,
 * calendar, feature flags with news and leaderboard, and background video and image files in
 * chunks. Recipients are chosen by filtering the client connections on ClientType ("client" or
 * "admin") and, where given, on ComputerNumber, and each recipient list is copied with ToList
 * before any send. Computer state is read under _computersLock and the admin list is copied under
 * _adminLock, so all sends happen outside those locks. Settings come from _db.GetSetting with a
 * default value for each key.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Rennetor.Server.Data;
using Rennetor.Shared;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // ─── Admin: delete daily cap rule ──────────────────
    private async Task HandleDeleteDailyCapRule(ConnectedClient client, NetworkMessage msg)
    {
        // The payload is read as dynamic JSON and Id is cast to int, so a payload without a
        // numeric Id fails here before any rule is deleted.
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int id = (int)d.Id;
        _db.DeleteDailyCapRule(id);
        // The rule list is read again after the delete, so admins get the whole current list
        // rather than just the removed Id. One message is built and reused for every admin.
        var update = NetworkMessage.Create(MessageType.DailyCapRuleList, _db.GetDailyCapRules());
        List<ConnectedClient> admins;
        // The admin list is copied under _adminLock, so the sends below run without the lock and
        // are not affected if admins join or leave meanwhile.
        lock (_adminLock) { admins = new(_adminClients); }
        foreach (var c in admins) SendTo(c, update);
        // The requesting client gets its confirmation only after the updated list has gone to all
        // admins.
        await SendOk(client, "Daily cap rule deleted.");
    }

    // ─── Security Profile ─────────────────────────────────────

    /// <summary>
    /// Finds all connected clients with the given DeviceTypeInt and pushes
    /// the current security profile to them.
    /// </summary>
    public async Task PushSecurityProfileForDeviceTypeAsync(int deviceTypeInt)
    {
        // When the database has no profile for this device type, SecurityProfile.AllOn is sent
        // instead of nothing.
        var profile = _db.GetSecurityProfileForDeviceTypeInt(deviceTypeInt)
                      ?? SecurityProfile.AllOn;
        await PushProfileToClientsByDeviceTypeAsync(deviceTypeInt, profile);
    }

    /// <summary>
    /// Push updated profile to all connected clients whose device type
    /// is mapped to the given profileId in DeviceTypeDefinitions.
    /// </summary>
    private async Task PushProfileToAffectedClientsAsync(int profileId, SecurityProfile profile)
    {
        // Find which DeviceTypeInts are linked to this profile
        var linkedDeviceInts = _db.GetDeviceTypeDefinitions()
            .Where(d => d.SecurityProfileId == profileId)
            .ToList();

        // Every device type definition whose SecurityProfileId matches gets its own push. If no
        // definition links to the profile, nothing is sent.
        foreach (var def in linkedDeviceInts)
            await PushProfileToClientsByDeviceTypeAsync(def.DeviceTypeInt, profile);
    }

    /// <summary>
    /// Works in two steps: it picks connected computers of the given device type, then finds the
    /// "client" connection with the same ComputerNumber for each one.
    /// </summary>
    private async Task PushProfileToClientsByDeviceTypeAsync(int deviceTypeInt, SecurityProfile profile)
    {
        List<(int number, bool? securityOverride)> targets;
        // An await is not allowed inside a lock, so only the number and override are copied into
        // tuples here, and the awaited sends run after the lock is released.
        lock (_computersLock)
        {
            targets = _computers
                .Where(c => (int)c.DeviceType == deviceTypeInt && c.IsConnected)
                .Select(c => (c.Number, c.SecurityOverride))
                .ToList();
        }
        foreach (var (number, secOverride) in targets)
        {
            // A null override counts as enabled, true is enabled and false is disabled. For
            // example, an override of false sends the profile with Enabled = false.
            bool enabled = !secOverride.HasValue || (secOverride.Value);
            // Only the first matching connection is used. A computer marked connected with no
            // matching socket is skipped by the null check below.
            var client = _clients.Values.FirstOrDefault(c =>
                c.ClientType == "client" && c.ComputerNumber == number);
            if (client != null)
                await SendTo(client, NetworkMessage.Create(MessageType.ApplySecurityProfile, new { Profile = profile, Enabled = enabled }));
        }
    }

    // ─── Client Theme ─────────────────────────────────────────
    /// <summary>Loads the current theme from DatabaseService.</summary>
    private ClientThemeConfig LoadClientTheme()
    {
        // The theme is stored as JSON in the "ClientTheme" setting. An empty or whitespace value
        // gives a default ClientThemeConfig.
        var raw = _db.GetSetting("ClientTheme", "");
        if (string.IsNullOrWhiteSpace(raw))
            return new ClientThemeConfig();
        // Malformed JSON or a JSON null also gives the default config, so callers never get null
        // or an exception from this method.
        try { return JsonConvert.DeserializeObject<ClientThemeConfig>(raw) ?? new ClientThemeConfig(); }
        catch { return new ClientThemeConfig(); }
    }

    /// <summary>
    /// Broadcasts the given theme to all currently-connected clients,
    /// or only to the given computer.
    /// </summary>
    public async System.Threading.Tasks.Task BroadcastClientThemeAsync(ClientThemeConfig theme, int? computerNumber = null)
    {
        // With computerNumber null, every "client" connection is targeted. Otherwise only
        // connections for that computer are targeted. Admin connections never receive the theme.
        var targets = _clients.Values
            .Where(c => c.ClientType == "client" &&
                        (computerNumber == null || c.ComputerNumber == computerNumber))
            .ToList();
        foreach (var t in targets)
            await SendTo(t, NetworkMessage.Create(MessageType.ApplyClientTheme, theme));
    }

    // ─── Currency broadcast ────────────────────────────────
    private string LoadCurrency() => _db.GetSetting("Currency", "IRT");

    // ─── Language broadcast helpers ────────────────────────
    private string LoadLanguageAdmin()    => _db.GetSetting("LanguageAdmin",  "en");
    /// <summary>
    /// Reads "LanguageClient" first, then the "Language" key, then "en". The inner GetSetting call
    /// runs every time, even when "LanguageClient" is set.
    /// </summary>
    private string LoadLanguageClient()   => _db.GetSetting("LanguageClient",
                                                _db.GetSetting("Language", "en"));  // fall back to old key
    /// <summary>
    /// Defaults to "Christian" when no calendar system is stored.
    /// </summary>
    private string LoadCalendar()         => _db.GetSetting("CalendarSystem", "Christian");

    /// <summary>
    /// Currency goes to both client and admin connections. Language below is split by audience into
    /// two separate broadcasts.
    /// </summary>
    public async System.Threading.Tasks.Task BroadcastCurrencyAsync(string code)
    {
        var targets = _clients.Values.Where(c => c.ClientType == "client" || c.ClientType == "admin").ToList();
        foreach (var t in targets)
            await SendTo(t, NetworkMessage.Create(MessageType.CurrencyUpdate, code));
    }
    /// <summary>
    /// Only admin connections receive the admin language code.
    /// </summary>
    public async System.Threading.Tasks.Task BroadcastLanguageToAdminsAsync(string code)
    {
        var targets = _clients.Values.Where(c => c.ClientType == "admin").ToList();
        foreach (var t in targets)
            await SendTo(t, NetworkMessage.Create(MessageType.LanguageUpdate, code));
    }

    /// <summary>
    /// Only "client" connections receive the client language code, using the same LanguageUpdate
    /// message type as the admin broadcast.
    /// </summary>
    public async System.Threading.Tasks.Task BroadcastLanguageToClientsAsync(string code)
    {
        var targets = _clients.Values.Where(c => c.ClientType == "client").ToList();
        foreach (var t in targets)
            await SendTo(t, NetworkMessage.Create(MessageType.LanguageUpdate, code));
    }

    /// <summary>
    /// The calendar system goes to both clients and admins, like currency.
    /// </summary>
    public async System.Threading.Tasks.Task BroadcastCalendarAsync(string calSystem)
    {
        var targets = _clients.Values.Where(c => c.ClientType == "client" || c.ClientType == "admin").ToList();
        foreach (var t in targets)
            await SendTo(t, NetworkMessage.Create(MessageType.CalendarUpdate, calSystem));
    }

    // ─── FeatureFlags push helper ──────────────────────────
    private ClientFeatureFlags LoadClientFeatureFlags() => new()
    {
        EnableNews        = _db.GetSetting("EnableNews",        "1") == "1",
        EnableLeaderboard = _db.GetSetting("EnableLeaderboard", "1") == "1",
        TotalComputers    = _db.GetComputers().Count,
        ComputerNames     = _db.GetComputers().ToDictionary(c => c.Number, c => c.Name),
        ShowTransactions     = _db.GetSetting("ClientShowTransactions",     "1") == "1",
        ShowMilestones       = _db.GetSetting("ClientShowMilestones",       "1") == "1",
        ShowHardwareInfo     = _db.GetSetting("ClientShowHardwareInfo",     "1") == "1",
        ShowBookSeat         = _db.GetSetting("ClientShowBookSeat",         "1") == "1",
        ShowGiftOffer        = _db.GetSetting("ClientShowGiftOffer",        "1") == "1",
        ShowGameWish         = _db.GetSetting("ClientShowGameWish",         "1") == "1",
        ShowProductOrdering  = _db.GetSetting("ClientShowProductOrdering",  "1") == "1",
        ShowOnlineMembers    = _db.GetSetting("ClientShowOnlineMembers",    "1") == "1",
        ShowHelpRequest      = _db.GetSetting("ClientShowHelpRequest",      "1") == "1",
        ShowAccentColorPicker= _db.GetSetting("ClientShowAccentColorPicker","1") == "1",
        HiddenTrayIcons      = _db.GetSetting("HiddenTrayIcons",            ""),
        CenterName           = _db.GetSetting("CenterName",        ""),
        ClientRulesText      = _db.GetSetting("ClientRulesText",   ""),
        ClientShowRulesButton= _db.GetSetting("ClientShowRulesButton", "0") == "1",
        EnableSoundRemaining10m      = _db.GetSetting("EnableSoundRemaining10m",      "1") == "1",
        EnableSoundMessageFromAdmin  = _db.GetSetting("EnableSoundMessageFromAdmin",  "1") == "1",
        EnableSoundBooking30m        = _db.GetSetting("EnableSoundBooking30m",        "1") == "1",
        EnableSoundBooking10m        = _db.GetSetting("EnableSoundBooking10m",        "1") == "1",
        AutoScreenOffMinutes         = int.TryParse(_db.GetSetting("AutoScreenOffMinutes", "0"), out int _asom) ? _asom : 0,
        AllowReplyToMessages         = _db.GetSetting("AllowReplyToMessages", "0") == "1",
    };

    /// <summary>
    /// Uses the same GetNewsItems(true, 5) query as the feature-flag broadcast. It is read once and
    /// the same list is sent to each target.
    /// </summary>
    public async System.Threading.Tasks.Task BroadcastNewsAsync(int? computerNumber = null)
    {
        var items = _db.GetNewsItems(true, 5);
        var targets = _clients.Values
            .Where(c => c.ClientType == "client" &&
                        (computerNumber == null || c.ComputerNumber == computerNumber))
            .ToList();
        foreach (var t in targets)
            await SendTo(t, NetworkMessage.Create(MessageType.NewsList, items));
    }

    public async System.Threading.Tasks.Task BroadcastFeatureFlagsAsync()
    {
        // The flags are built once per broadcast. Each boolean flag is true only when its stored
        // setting is exactly "1", and a non-integer AutoScreenOffMinutes becomes 0.
        var flags = LoadClientFeatureFlags();
        var targets = _clients.Values.Where(c => c.ClientType == "client").ToList();

        foreach (var target in targets)
        {
            // The flags are sent first. News and leaderboard follow only when the flags just sent
            // enable them.
            await SendTo(target, NetworkMessage.Create(MessageType.ClientFeatureFlagsUpdate, flags));
            // Also push fresh news
            if (flags.EnableNews)
            {
                // News is queried inside the loop, so every target triggers its own database read.
                var news = _db.GetNewsItems(true, 5);
                await SendTo(target, NetworkMessage.Create(MessageType.NewsList, news));
            }
            // Also push fresh leaderboard
            if (flags.EnableLeaderboard)
            {
                // The leaderboard payload is always the all-time period for the default game,
                // rebuilt for each target.
                var lb = GetLeaderboardPayload(LeaderboardPeriod.AllTime, GetDefaultLeaderboardGameId());
                await SendTo(target, NetworkMessage.Create(MessageType.LeaderboardData, lb));
            }
        }
    }
    // ─── Background Video ─────────────────────────────────────

    private async System.Threading.Tasks.Task HandleRequestBackgroundVideo(
        ConnectedClient client, NetworkMessage msg)
    {
        // Any exception ends the transfer silently. The requester gets no error, and chunks
        // already sent are not recalled.
        try
        {
            var req = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // A missing FileName becomes an empty string, which the check below rejects.
            string fileName = (string)(req.FileName ?? "");

            // The name must be non-empty, free of ".." and free of the platform's invalid
            // file-name characters. Otherwise the method returns with no reply.
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName.Contains("..") ||
                fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return;

            // Look in BackgroundVideos/
            var videoDir  = System.IO.Path.Combine(Rennetor.Shared.Helpers.AppPaths.ServerData, "BackgroundVideos");
            var fullPath  = System.IO.Path.Combine(videoDir, fileName);

            // A name that passes the checks but has no file in BackgroundVideos also returns
            // without a reply.
            if (!System.IO.File.Exists(fullPath))
                return;

            var theme    = LoadClientTheme();
            // The checksum is taken from the stored theme, not computed from the bytes read, and
            // is repeated in every chunk.
            var checksum = theme.VideoChecksum;

            byte[] bytes = await File.ReadAllBytesAsync(fullPath);
            // Example: 1,000,000 bytes gives ceil(2.54) = 3 chunks. An empty file still gives 1
            // chunk, with count 0 and empty Data.
            int total = System.Math.Max(1,
                (int)System.Math.Ceiling(bytes.Length / (double)393216));

            for (int i = 0; i < total; i++)
            {
                int offset    = i * 393216;
                // For the 1,000,000-byte example, the last chunk starts at 786432 and carries
                // min(393216, 213568) = 213568 bytes.
                int count     = System.Math.Min(393216, bytes.Length - offset);
                string chunk  = Convert.ToBase64String(bytes, offset, count);

                // Payload format: {"FileName":"x","ChunkIndex":0,"TotalChunks":5,"FileSize":12345,"Checksum":"...","Data":"..."}
                await SendTo(client, NetworkMessage.Create(
                    MessageType.BackgroundVideoChunk,
                    new { FileName = fileName, ChunkIndex = i, TotalChunks = total,
                          FileSize = bytes.Length, Checksum = checksum, Data = chunk }));
            }
        }
        catch { }
    }

    // ─── Background Image ──────────────────────────────────────
    private async System.Threading.Tasks.Task HandleRequestBackgroundImage(
        ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            // Deserializes into an anonymous type instead of dynamic. A null result or a missing
            // name falls back to "".
            var req = JsonConvert.DeserializeAnonymousType(msg.Payload, new { FileName = "" });
            string fileName = req?.FileName ?? "";

            // Uses the same name checks as the video handler, returning silently on failure.
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName.Contains("..") ||
                fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return;

            var imgDir  = System.IO.Path.Combine(Rennetor.Shared.Helpers.AppPaths.ServerData, "BackgroundImages");
            var fullPath = System.IO.Path.Combine(imgDir, fileName);

            if (!System.IO.File.Exists(fullPath))
                return;

            var theme    = LoadClientTheme();
            // Uses ImageChecksum from the theme, not the video checksum.
            var checksum = theme.ImageChecksum;   // current checksum

            byte[] bytes = await File.ReadAllBytesAsync(fullPath);
            // Same chunk size and count rule as the video transfer, including one empty chunk for
            // a zero-byte file.
            int total    = System.Math.Max(1,
                (int)System.Math.Ceiling(bytes.Length / (double)393216));

            for (int i = 0; i < total; i++)
            {
                int    offset = i * 393216;
                int    count  = System.Math.Min(393216, bytes.Length - offset);
                string chunk  = Convert.ToBase64String(bytes, offset, count);

                await SendTo(client, NetworkMessage.Create(
                    MessageType.BackgroundImageChunk,
                    new { FileName   = fileName,
                           ChunkIndex  = i,
                           TotalChunks = total,
                           FileSize   = bytes.Length,
                           Checksum   = checksum,
                           Data       = chunk }));
            }
        }
        catch { }
    }

    // ─── Push Security Profile to a single client ─────────────────────────────────────────────────────────────────────────────

    private async System.Threading.Tasks.Task SendSecurityProfileToPC(int computerNumber, bool? forceEnabled = null)
    {
        Computer? c;
        // The computer is looked up under _computersLock, but the reference is read after the lock
        // is released.
        lock (_computersLock) { c = Find(computerNumber); }
        if (c == null) return;

        // Step 1: Is security enabled for THIS computer?
        // If SecurityOverride is null or true → enabled; false → disabled
        bool enabled = forceEnabled ?? (!c.SecurityOverride.HasValue || c.SecurityOverride.Value);

        // Step 2: Which profile is set for this computer's device type?
        // If no profile is assigned, use AllOn
        var profile = _db.GetSecurityProfileForDeviceTypeInt((int)c.DeviceType)
                      ?? SecurityProfile.AllOn;

        // Only the first "client" connection for this computer is used. With none connected,
        // nothing is sent.
        var client = _clients.Values.FirstOrDefault(
            cl => cl.ClientType == "client" && cl.ComputerNumber == computerNumber);
        if (client != null)
            await SendTo(client, NetworkMessage.Create(MessageType.ApplySecurityProfile,
                new { Profile = profile, Enabled = enabled }));
    }

    // ─── Logging ─────────────────────────────────────────────
    private void Log(string msg) => LogMessage?.Invoke(msg);
}

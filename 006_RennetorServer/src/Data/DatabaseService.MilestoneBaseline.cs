using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Creates a baseline row for every member that qualifies for each active
    /// milestone but has no baseline yet. This anchors the progress clock to the
    /// member's existing lifetime history — they only earn from new spending/play —
    /// and it also catches members who were created after the milestone (e.g. new
    /// registrations), which the account-creation watcher alone would miss.
    /// </summary>
    public void BackfillMilestoneBaselines()
    {
        // Members and milestones are loaded before the connection opens; if either list is empty
        // there is nothing to anchor and no connection is opened.
        var members = GetMembers();
        var milestones = GetMilestoneConfigs();
        if (members.Count == 0 || milestones.Count == 0) return;

        var now = DateTime.Now.ToString("o");
        using var conn = Open();
        foreach (var ms in milestones)
        {
            // An empty or all-invalid AllowedUserGroupIds yields an empty set, which means every
            // user group qualifies.
            var allowed = ParseIds(ms.AllowedUserGroupIds);
            foreach (var m in members)
            {
                if (allowed.Count > 0 && !allowed.Contains(m.UserGroupId)) continue;

                bool exists = false, hasSpent = false;
                int awardCount = 0;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT AwardCount, BaselineSpent FROM MemberMilestoneAwards
                        WHERE MemberId=@m AND MilestoneConfigId=@c";
                    cmd.Parameters.AddWithValue("@m", m.Id);
                    cmd.Parameters.AddWithValue("@c", ms.Id);
                    using var r = cmd.ExecuteReader();
                    // A NULL BaselineSpent marks a row written before baselines existed; only
                    // those rows are rewritten below, so running this again leaves anchored rows
                    // unchanged.
                    if (r.Read()) { exists = true; awardCount = r.GetInt32(0); hasSpent = !r.IsDBNull(1); }
                }

                if (!exists)
                {
                    using var ins = conn.CreateCommand();
                    ins.CommandText = @"INSERT INTO MemberMilestoneAwards
                            (MemberId,MilestoneConfigId,AwardedAt,AwardCount,BaselineSpent,BaselineMinutes)
                            VALUES(@m,@c,@now,0,@bs,@bm)";
                    ins.Parameters.AddWithValue("@m", m.Id);
                    ins.Parameters.AddWithValue("@c", ms.Id);
                    ins.Parameters.AddWithValue("@now", now);
                    // The baseline is the member's lifetime total at this moment, so progress is
                    // measured as TotalSpent minus this value.
                    ins.Parameters.AddWithValue("@bs", m.TotalSpent);
                    ins.Parameters.AddWithValue("@bm", m.TotalMinutesUsed);
                    ins.ExecuteNonQuery();
                }
                else if (!hasSpent)
                {
                    // Pre-baseline award row for a since-added member: anchor them in at their
                    // current lifetime (already-earned awards stay; only future progress counts).
                    decimal baseSpent = ms.Metric == MilestoneMetric.TotalSpending
                        ? (decimal)awardCount * ms.ThresholdValue : 0m;
                    // The threshold counts hours, so minutes are threshold times 60 per award; for
                    // example, 3 awards at a 10-hour threshold give 1800 minutes.
                    long baseMinutes = ms.Metric == MilestoneMetric.TotalHours
                        ? (long)awardCount * ms.ThresholdValue * 60L : 0L;
                    using var upd = conn.CreateCommand();
                    upd.CommandText = @"UPDATE MemberMilestoneAwards SET BaselineSpent=@bs, BaselineMinutes=@bm
                            WHERE MemberId=@m AND MilestoneConfigId=@c";
                    upd.Parameters.AddWithValue("@bs", baseSpent);
                    upd.Parameters.AddWithValue("@bm", baseMinutes);
                    upd.Parameters.AddWithValue("@m", m.Id);
                    upd.Parameters.AddWithValue("@c", ms.Id);
                    upd.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>
    /// Entries that are blank or not numeric are dropped rather than throwing; a value of -1 would
    /// also be removed by the id &gt;= 0 filter.
    /// </summary>
    private static HashSet<int> ParseIds(string csv) => csv
        .Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(s => int.TryParse(s.Trim(), out var x) ? x : -1)
        .Where(id => id >= 0)
        .ToHashSet();
}

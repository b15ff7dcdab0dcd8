/*
 * Converts between MilestoneConfig objects and SQLite command parameters or reader rows.
 * BindMilestoneParams fills named parameters for statements that use them, and ReadMilestoneConfig
 * decodes a row by column position, so queries must select columns in the order it reads them.
 */
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    private static void BindMilestoneParams(SqliteCommand cmd, MilestoneConfig ms)
    {
        cmd.Parameters.AddWithValue("@n", ms.Name);
        cmd.Parameters.AddWithValue("@d", ms.Description);
        cmd.Parameters.AddWithValue("@m", (int)ms.Metric);
        cmd.Parameters.AddWithValue("@t", ms.ThresholdValue);
        cmd.Parameters.AddWithValue("@r", ms.RewardOfferPackageId);
        // A true or null flag binds 1, and only false binds 0.
        cmd.Parameters.AddWithValue("@a", ms.IsActive != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@ir", ms.IsRepeatable != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@ugids", ms.AllowedUserGroupIds);
    }

    /// <summary>
    /// When column 7 is null, IsRepeatable reads as false, while the binder above writes 1 for a
    /// null flag.
    /// </summary>
    private static MilestoneConfig ReadMilestoneConfig(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0), Name = r.GetString(1),
        Description  = r.IsDBNull(2) ? "" : r.GetString(2),
        Metric       = (MilestoneMetric)r.GetInt32(3),
        ThresholdValue = r.GetInt32(4),
        RewardOfferPackageId = r.GetInt32(5),
        IsActive     = r.GetInt32(6) == 1,
        IsRepeatable = !r.IsDBNull(7) && r.GetInt32(7) == 1,
        AllowedUserGroupIds = r.IsDBNull(8) ? "" : r.GetString(8)
    };
}

using System.IO.Compression;
using System.Text.Json;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Server.Services;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    private readonly string _connectionString;

    private const string ExpenseCols = "Id,ExpenseDate,CategoryId,CategoryName,Description,Amount,IsRecurring,\r\n              SubmittedByEmployeeId,SubmittedByName,CreatedAt,EditedByName,EditedAt,\r\n              IsVoided,VoidedAt,VoidedBy";

    private const string LogCols = "Id,DateTime,EmployeeId,EmployeeName,MemberId,MemberUsername,\r\n            ComputerNumber,IpAddress,LogType,Action,Details,Note,\r\n            IsFinancial,Cost,UserBalance,ProductId,ProductCount,\r\n            PaymentMethod,IsPaid,PaidDateTime,IsVoid";


    public string DbPath { get; }
    public string ConnectionString => _connectionString;

    public DatabaseService()
    {
        var dbDir = Path.Combine(AppPaths.Server, "Data", "DB");
        Directory.CreateDirectory(dbDir);
        DbPath = Path.Combine(dbDir, "Rennetor.db");

        if (!File.Exists(DbPath))
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var legacy = Path.Combine(baseDir, "Rennetor.db");
            var newPath = Path.Combine(baseDir, "Data", "DB", "Rennetor.db");
            // Prefers the Data/DB copy over the root-level file; null skips copying, leaving
            // Initialize to build a fresh database.
            var src = File.Exists(newPath) ? newPath : (File.Exists(legacy) ? legacy : null);
            if (src != null)
            {
                File.Copy(src, DbPath);
                // Sidecars are copied too, because writes not yet checkpointed live only in the
                // -wal file.
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var s = src + suffix;
                    if (File.Exists(s)) File.Copy(s, DbPath + suffix);
                }
            }
        }

        _connectionString = $"Data Source={DbPath};Pooling=False";
        Initialize();
    }

    private void Initialize()
    {
        using var conn = Open();
        // Waits up to 10000 ms for a lock before reporting busy.
        conn.ExecuteNonQuery("PRAGMA busy_timeout=10000;");
        conn.ExecuteNonQuery("PRAGMA journal_mode=WAL;");
        CreateTables(conn);
        RunMigrations(conn);
        SeedData(conn);
        BackfillMilestoneBaselines();
    }
}

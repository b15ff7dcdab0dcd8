using System.Security.AccessControl;
using System.Security.Principal;

namespace Rennetor.Shared.Helpers;

public static class AppPaths
{
	// Keep the directories we create writable for ordinary users: modules running
	// as a non-admin Windows user write here, and a folder created by an elevated
	// process would otherwise deny them access. Each directory is granted once per
	// process.
	static readonly HashSet<string> _aclApplied = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Creates the folder on every call but adjusts its ACL only the first time this process meets
	/// the path. The lock guards the shared set across threads.
	/// </summary>
	private static string Ensure(string dir)
	{
		Directory.CreateDirectory(dir);
		lock (_aclApplied)
		{
			if (_aclApplied.Add(dir)) GrantUsersModify(dir);
		}
		return dir;
	}

	private static void GrantUsersModify(string dir)
	{
		// ACLs are Windows-only; on other systems the folder keeps its default permissions.
		if (!OperatingSystem.IsWindows()) return;
		try
		{
			SecurityIdentifier users = new(WellKnownSidType.BuiltinUsersSid, null);
			DirectoryInfo info = new(dir);
			DirectorySecurity acl = info.GetAccessControl(AccessControlSections.Access);
			// Skip when BUILTIN\Users already holds an inherited Modify (or more) allow rule,
			// so an unchanged folder is never rewritten.
			foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
			{
				if (rule.AccessControlType == AccessControlType.Allow
					&& rule.IdentityReference.Equals(users)
					&& (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify
					&& (rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
						== (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
					return;
			}
			// Modify is inherited by subfolders and files, so logs and data created later stay
			// writable for users too.
			acl.AddAccessRule(new FileSystemAccessRule(
				users,
				FileSystemRights.Modify,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None,
				AccessControlType.Allow));
			// Written only when no matching rule was found above, so the folder is touched at most
			// once per process.
			info.SetAccessControl(acl);
		}
		catch
		{
			// Permission stays as inherited — never fatal.
		}
	}

	/// <summary>
	/// Each getter runs Ensure again, so a folder deleted while running is recreated on the next
	/// access.
	/// </summary>
	public static string Root =>
		Ensure(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"Rennetor"));

	public static string Server => Ensure(Path.Combine(Root, "Server"));

	public static string ServerData => Ensure(Path.Combine(Server, "Data"));

	public static string Admin => Ensure(Path.Combine(Root, "Admin"));

	public static string Client => Ensure(Path.Combine(Root, "Client"));

	/// <summary>
	/// module becomes a folder name directly under Root.
	/// </summary>
	public static string StagingFor(string module)
	{
		return Ensure(Path.Combine(Root, module, "_staging"));
	}

	/// <summary>Copy any legacy data out of the module install dir into
	/// ProgramData, once. No-op when ProgramData already has content or the
	/// legacy path is missing — safe to call on every start.</summary>
	public static void MigrateLegacyServerData(string installBaseDir)
	{
		try
		{
			string legacy = Path.Combine(installBaseDir, "Data");
			string dest = Path.Combine(Server, "Data");
			if (!Directory.Exists(legacy)) return;
			// Stops when the install folder already is the destination, so the copy never reads
			// its own output.
			if (Path.GetFullPath(legacy).TrimEnd('\\').Equals(Path.GetFullPath(dest).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
			Directory.CreateDirectory(dest);
			// Any existing entry in the destination, even an empty folder, ends the migration.
			foreach (var _ in Directory.EnumerateFileSystemEntries(dest)) return; // already populated — never overwrite
			foreach (var srcFile in Directory.GetFiles(legacy, "*", SearchOption.AllDirectories))
			{
				string rel = Path.GetRelativePath(legacy, srcFile);
				// Admin and Client subtrees are not copied into the server's data.
				if (rel.StartsWith("Admin" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
					|| rel.StartsWith("Client" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
					continue;
				string dst = Path.Combine(dest, rel);
				Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
				// A file that fails to copy is skipped and the others still go; an existing target
				// is never replaced.
				try { File.Copy(srcFile, dst, overwrite: false); } catch { }
			}
		}
		catch { }
	}

	/// <summary>One-time migration: the Admin used to keep its
	/// configuration + caches under %AppData%\Rennetor\, a roaming per-user
	/// folder. Now relocated to ProgramData\Rennetor\Admin\ like every
	/// other module. Copies (never moves/overwrites) the known files once,
	/// flagged by .admin_migrated so it never re-runs — safe to call on every
	/// start; deliberately leaves the old AppData copies in place.</summary>
	public static void MigrateLegacyAdminData()
	{
		try
		{
			string flag = Path.Combine(Admin, ".admin_migrated");
			if (File.Exists(flag)) return;
			// Source is the per-user roaming AppData folder, so only the user running this is
			// migrated.
			string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rennetor");
			string appDataAdmin = Path.Combine(appData, "Admin");
			// With no old folder the flag is still written below, so the check never runs again.
			if (Directory.Exists(appData))
			{
				(string src, string dstName)[] files =
				[
					(Path.Combine(appData, "admin_config.json"), "admin_config.json"),
					(Path.Combine(appData, "admin_connect.log"), "admin_connect.log"),
					(Path.Combine(appData, "device_order.json"), "device_order.json"),
					(Path.Combine(appData, "logs_cache.json"), "logs_cache.json"),
					(Path.Combine(appData, "traffic_cache.json"), "traffic_cache.json"),
					(Path.Combine(appData, "pinned_products.json"), "pinned_products.json"),
					(Path.Combine(appDataAdmin, "ui_settings.json"), "ui_settings.json"),
					(Path.Combine(appDataAdmin, "custom_launch.json"), "custom_launch.json"),
				];
				string dstDir = Admin;
				foreach ((string src, string dstName) in files)
				{
					try
					{
						if (!File.Exists(src)) continue;
						string dst = Path.Combine(dstDir, dstName);
						if (File.Exists(dst)) continue; // never overwrite an existing file here
						File.Copy(src, dst);
					}
					catch { /* one file's failure never aborts the rest */ }
				}
			}
			// The flag is written even if some copies failed, and those files are not retried.
			try { File.WriteAllText(flag, DateTime.UtcNow.ToString("o")); } catch { }
		}
		catch { }
	}
}

namespace Rennetor.Shared.Helpers;

// Size-capped append-only log files so the logs can never grow without bound.
// One generation kept: path.old holds the previous period; beyond that the period
// is dropped.
public static class LogRotator
{
	public const long MaxBytes = 1024 * 1024;

	static readonly object _sync = new();
	/// <summary>
	/// Cached sizes avoid a disk check per append, but growth made by other writers is not seen.
	/// </summary>
	static readonly Dictionary<string, long> _sizes = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Rotate first if the file reached the cap, then append UTF-8 text.</summary>
	public static void Append(string path, string text)
	{
		try
		{
			lock (_sync)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				if (!_sizes.TryGetValue(path, out long size))
				{
					FileInfo fi = new(path);
					size = fi.Exists ? fi.Length : 0;
				}
				int bytes = System.Text.Encoding.UTF8.GetByteCount(text);
				// Rotates before writing when the new text would pass 1 MiB. For example,
				// 1,048,000 bytes plus 600 more rotates first, so a file never exceeds the cap
				// unless one text alone does.
				if (size + bytes > MaxBytes)
				{
					Rotate(path);
					size = 0;
				}
				File.AppendAllText(path, text);
				_sizes[path] = size + bytes;
			}
		}
		catch { }
	}

	/// <summary>Rotate the file if its on-disk size already reached the cap (startup trim).</summary>
	public static void RotateIfNeeded(string path)
	{
		try
		{
			lock (_sync)
			{
				FileInfo fi = new(path);
				if (!fi.Exists) return;
				// At startup a file exactly at the cap also rotates.
				if (fi.Length >= MaxBytes)
				{
					Rotate(path);
					_sizes[path] = 0;
				}
				else
				{
					_sizes[path] = fi.Length;
				}
			}
		}
		catch { }
	}

	static void Rotate(string path)
	{
		string bak = path + ".old";
		try
		{
			// The previous .old is deleted first, so only one older generation survives.
			if (File.Exists(bak)) File.Delete(bak);
			File.Move(path, bak);
		}
		catch { }
	}
}

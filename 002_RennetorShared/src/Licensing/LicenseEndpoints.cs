/*
 * Lists the license-check URLs a caller may try, keeping the primary first.
 */
using System.Reflection;

namespace Rennetor.Shared.Licensing;

[Obfuscation(Exclude = false, Feature = "controlflow")]
public static class LicenseEndpoints
{
	public const string PrimaryUrl = "https://license.example/api/validate.php";
	public const string SecondaryUrl = "";

	public static IReadOnlyList<string> ActiveUrls()
	{
		var list = new List<string>(2);
		foreach (string url in new[] { PrimaryUrl, SecondaryUrl })
		{
			// Blank, relative or non-HTTPS entries are dropped, so the returned list can be empty.
			if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.Scheme == Uri.UriSchemeHttps)
				list.Add(url);
		}
		return list;
	}
}

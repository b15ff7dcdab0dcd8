/*
 * Signs and verifies license keys made of three dot-separated base64url parts: a fixed header, the
 * JSON payload, and an ECDSA signature with SHA-256 over the first two parts joined by a dot.
 * Encode builds the key with a private key, and TryDecode checks it with a public key before it
 * parses the payload.
 */
using Newtonsoft.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Rennetor.Shared.Licensing;

[Obfuscation(Exclude = false, Feature = "controlflow")]
public static class LicenseKey
{
	private const string Header = "eyJhbGciOiJFUzI1NiIsInYiOjF9";

	public static string Encode(LicensePayload payload, ECDsa privateKey)
	{
		string payloadJson = JsonConvert.SerializeObject(payload);
		string payloadB64 = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
		string signingInput = Header + "." + payloadB64;

		// Both sides use the DER signature format, so changing it on only one side makes every key
		// fail.
		byte[] signatureBytes = privateKey.SignData(Encoding.UTF8.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
		return signingInput + "." + Base64UrlEncode(signatureBytes);
	}

	public static bool TryDecode(string licenseKey, ECDsa publicKey, out LicensePayload? payload)
	{
		payload = null;
		if (string.IsNullOrWhiteSpace(licenseKey)) return false;

		string[] parts = licenseKey.Split('.');
		if (parts.Length != 3) return false;

		byte[] signatureBytes;
		try { signatureBytes = Base64UrlDecode(parts[2]); }
		catch { return false; }

		// The signature covers the header and payload text exactly as received, and the payload is
		// parsed only after it verifies.
		byte[] signingInputBytes = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
		if (!publicKey.VerifyData(signingInputBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
			return false;

		try
		{
			string payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
			payload = JsonConvert.DeserializeObject<LicensePayload>(payloadJson);
			// A payload of JSON null deserializes to null and is rejected, and bad base64 or JSON
			// returns false instead of throwing.
			return payload is not null;
		}
		catch { return false; }
	}

	private static string Base64UrlEncode(byte[] data) =>
		Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	private static byte[] Base64UrlDecode(string s)
	{
		s = s.Replace('-', '+').Replace('_', '/');
		// Restores the padding that Base64UrlEncode strips. A length remainder of 2 gets "==" and
		// 3 gets "=", so a 6-character part becomes 8. A remainder of 1 is left alone and
		// FromBase64String throws.
		switch (s.Length % 4)
		{
			case 2: s += "=="; break;
			case 3: s += "="; break;
		}
		return Convert.FromBase64String(s);
	}
}

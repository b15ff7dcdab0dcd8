/*
 * Builds ECDsa objects from PEM text: one from the embedded public key for checking license
 * signatures, and one from caller-supplied private-key PEM for signing.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace Rennetor.Shared.Licensing;

[Obfuscation(Exclude = false, Feature = "controlflow")]
public static class LicenseCrypto
{
	public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n"
		+ "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEybnJzmNrmoJnMeamuVr1r+9lppD0\n"
		+ "2g46DA/dclVVIxP8rspHy8CDL2zynPWNI9pr69CsPdil0UHFUsYk9cwavg==\n"
		+ "-----END PUBLIC KEY-----";

	public static ECDsa LoadPublicKey()
	{
		ECDsa ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(PublicKeyPem);
		return ecdsa;
	}

	/// <summary>
	/// Each call returns a new ECDsa owned by the caller, and a malformed PEM makes ImportFromPem
	/// throw.
	/// </summary>
	public static ECDsa LoadPrivateKey(string pem)
	{
		ECDsa ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(pem);
		return ecdsa;
	}
}

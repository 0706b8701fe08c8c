using System.Security.Cryptography;

namespace FlightDeck;

public static class PlatformTrust
{
    // DER-encoded subjectPublicKeyInfo, Base64.
    public const string PinnedSpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5XA/P+1NoIHV34BLOtF/DYih2bUGhM8LKfnQ8MINdEtXYgbNNMLffxRYrN5Oi+CS5tTGqY5S5BFKSF7uXb92PA==";
    public static bool Verify(string payload, string signature)
    {
        try
        {
            // Any decode, import or format failure inside this method is reported as false, never
            // thrown, so callers treat it simply as a failed check.
            if (PinnedSpki.Length == 0 || payload.Length > 8388608 || signature.Length > 200) return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PinnedSpki), out _);
            // The signature must be raw r||s (IEEE P1363) over SHA-256, not DER.
            return ecdsa.VerifyData(Decode(payload), Decode(signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }
    public static byte[] Decode(string input)
    {
        if (input.Length > 8388608) throw new CryptographicException("签名内容过长。");
        string value = input.Replace('-', '+').Replace('_', '/');
        // Adds 0 to 3 '=' characters; for example, length 10 gets (4 - 2) % 4 = 2 characters.
        return Convert.FromBase64String(value + new string('=', (4 - value.Length % 4) % 4));
    }
}

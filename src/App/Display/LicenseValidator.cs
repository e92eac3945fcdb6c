/*
 * Checks offline license keys made of three dot-separated hex segments: a UTF-8 payload and a
 * 64-byte ECDSA P-256/SHA-256 signature over it. ValidateWithKeys splits the key and decodes both
 * segments with HexToBytes. VerifySignature then tries each embedded public key. Only after a
 * signature verifies are the payload fields parsed and matched against the caller's licensee and
 * domain. Every failure path, including exceptions, returns null rather than throwing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace App.Display;

/// <summary>
/// Offline license key verifier. Key format:
///   &lt;prefix&gt;.&lt;hex(payload-utf8)&gt;.&lt;hex(ecdsa-p256-sha256)&gt;
/// where the payload holds eight '|' separated fields:
///   header|licensee|domain|kind|edition|issuedUnix|expiryUnix|notes
/// </summary>
public static class LicenseValidator
{
    private const string PayloadHeader = "pelbeza.licence.v1";

    /// <summary>
    /// Validates a license key for the given licensee and domain. Returns the parsed fields on
    /// success, null on any signature mismatch, malformation, or licensee/domain mismatch.
    /// </summary>
    public static LicenseInfo Validate(string licenseKey, string licensee, string domain)
    {
        // Delegates to ValidateWithKeys using the embedded TrustedPublicKeys array.
        return ValidateWithKeys(licenseKey, licensee, domain, TrustedPublicKeys);
    }

    /// <summary>
    /// Validates against an explicit list of public keys.
    /// Any listed key that yields a valid signature is accepted.
    /// </summary>
    internal static LicenseInfo ValidateWithKeys(string licenseKey, string licensee, string domain, string[] publicKeys)
    {
        try
        {
            // Null or empty arguments are rejected up front, so the trimming and splitting below
            // never see null.
            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(licensee) || string.IsNullOrEmpty(domain))
            {
                return null;
            }
            if (publicKeys == null || publicKeys.Length == 0)
            {
                return null;
            }
            // Exactly three dot-separated segments are accepted; extra dots fail closed.
            string[] parts = licenseKey.Trim().Split('.');
            // The first segment must match the value from awa.bsc.td() exactly, using ordinal
            // comparison.
            if (parts.Length != 3 || parts[0] != awa.bsc.td())
            {
                return null;
            }
            byte[] payload = HexToBytes(parts[1]);
            byte[] signature = HexToBytes(parts[2]);
            // Sixty-four bytes is the size of a raw P-256 r||s signature, 32 bytes each, which is
            // the format ECDsa.VerifyData expects by default.
            if (payload == null || payload.Length == 0 || signature == null || signature.Length != 64)
            {
                return null;
            }
            // The signature is checked before any field is read, so the field checks below only
            // run on signed bytes.
            if (!VerifySignature(payload, signature, publicKeys))
            {
                return null;
            }
            // With a count of 8, the last field keeps any further '|' characters. For example,
            // "a|b|c|d|e|1|2|x|y" gives Notes "x|y".
            string[] fields = System.Text.Encoding.UTF8.GetString(payload).Split(new[] { '|' }, 8);
            if (fields.Length != 8 || fields[0] != awa.bsc.tE())
            {
                return null;
            }
            // Only the caller's licensee is trimmed, and the comparison ignores case. A payload
            // field with surrounding spaces therefore never matches.
            if (!string.Equals(fields[1], licensee.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The domain is compared exactly, with no trimming or case folding.
            if (!string.Equals(fields[2], domain, StringComparison.Ordinal))
            {
                return null;
            }
            // The kind field must equal one of two values. The first of them marks the license as
            // a trial.
            if (fields[3] != awa.bsc.Ty() && fields[3] != awa.bsc.GS())
            {
                return null;
            }
            // NumberStyles.None accepts only digits, so a sign, whitespace or a value past
            // long.MaxValue fails the parse and returns null.
            if (!long.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out var issuedAt))
            {
                return null;
            }
            if (!long.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out var expiresAt))
            {
                return null;
            }
            return new LicenseInfo
            {
                Licensee = fields[1],
                IsTrial = (fields[3] == awa.bsc.Ty()),
                Edition = fields[4],
                IssuedAt = issuedAt,
                ExpiresAt = expiresAt,
                Notes = fields[7]
            };
        }
        catch
        {
            // Any exception thrown while validating is turned into null, so callers only ever get
            // null or a filled LicenseInfo.
            return null;
        }
    }

    /// <summary>
    /// Returns 16 bytes from the cryptographic random generator, formatted by BytesToHex.
    /// Validation does not use it.
    /// </summary>
    public static string GenerateNonce()
    {
        byte[] array = new byte[16];
        using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
        {
            randomNumberGenerator.GetBytes(array);
        }
        return BytesToHex(array);
    }

    private static bool VerifySignature(byte[] data, byte[] signature, string[] publicKeys)
    {
        foreach (string publicKey in publicKeys)
        {
            byte[] keyBytes = HexToBytes(publicKey);
            // Only the 65-byte uncompressed SEC1 point form (0x04 prefix) is tried.
            if (keyBytes == null || keyBytes.Length != 65 || keyBytes[0] != 4)
            {
                continue;
            }
            try
            {
                byte[] array = new byte[32];
                byte[] array2 = new byte[32];
                // Byte 0 is the 0x04 prefix; bytes 1–32 are X and bytes 33–64 are Y.
                System.Buffer.BlockCopy(keyBytes, 1, array, 0, 32);
                System.Buffer.BlockCopy(keyBytes, 33, array2, 0, 32);
                using ECDsa eCDsa = ECDsa.Create();
                ECParameters eCParameters = default(ECParameters);
                eCParameters.Curve = ECCurve.NamedCurves.nistP256;
                eCParameters.Q = new ECPoint
                {
                    X = array,
                    Y = array2
                };
                ECParameters eCParameters2 = eCParameters;
                eCDsa.ImportParameters(eCParameters2);
                if (eCDsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
                {
                    return true;
                }
                continue;
            }
            catch
            {
                // An import or verify exception for one key just moves on to the next key.
                continue;
            }
        }
        // Reached when no key verifies, including when every listed key is malformed.
        return false;
    }

    private static byte[] HexToBytes(string hex)
    {
        // An odd length cannot form whole bytes, so "abc" is rejected while "0aFf" decodes to
        // {0x0A, 0xFF}.
        if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0)
        {
            return null;
        }
        byte[] array = new byte[hex.Length / 2];
        for (int i = 0; i < array.Length; i++)
        {
            int high = HexDigitValue(hex[2 * i]);
            int low = HexDigitValue(hex[2 * i + 1]);
            if (high < 0 || low < 0)
            {
                return null;
            }
            // For example, '0' and 'a' give high 0 and low 10, producing 0x0A.
            array[i] = (byte)((high << 4) | low);
        }
        return array;
    }

    /// <summary>
    /// Accepts upper- and lowercase digits. Returns -1 for any other character, which HexToBytes
    /// treats as a failure.
    /// </summary>
    private static int HexDigitValue(char digit)
    {
        if (digit >= '0' && digit <= '9')
        {
            return digit - '0';
        }
        if (digit >= 'a' && digit <= 'f')
        {
            return digit - 'a' + 10;
        }
        if (digit >= 'A' && digit <= 'F')
        {
            return digit - 'A' + 10;
        }
        return -1;
    }

    private static string BytesToHex(byte[] bytes)
    {
        // The capacity is sized for two characters per byte.
        StringBuilder stringBuilder = new StringBuilder(bytes.Length * 2);
        foreach (byte value in bytes)
        {
            stringBuilder.Append(value.ToString(awa.bsc.Oj(), (IFormatProvider)CultureInfo.InvariantCulture));
        }
        return stringBuilder.ToString();
    }

    // Embedded public keys, each a hex-encoded uncompressed P-256 point.
    internal static readonly string[] TrustedPublicKeys = new string[]
    {
        awa.bsc.te(),
        awa.bsc.tF()
    };

    /// <summary>
    /// The setters are internal, so only code in this assembly fills the fields. IssuedAt and
    /// ExpiresAt hold the numbers exactly as parsed.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string Licensee { get; internal set; }

        public bool IsTrial { get; internal set; }

        public string Edition { get; internal set; }

        public long IssuedAt { get; internal set; }

        public long ExpiresAt { get; internal set; }

        public string Notes { get; internal set; }
    }
}

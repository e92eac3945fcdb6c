/*
 * Derives a repeatable GUID string from a name. The fixed namespace bytes and the UTF-8 name are
 * hashed with SHA-1, and the first 16 hash bytes are stamped as a version 5 UUID. A null name
 * hashes the same as an empty one.
 */
using System;
using System.Text;

namespace Audit.Checks
{
    /// <summary>Name-based UUID v5 over a fixed namespace.</summary>
    public static class DeterministicGuid
    {
        private static readonly Guid Namespace = new Guid("6f3c9a21-5e44-4f6b-9d2a-0b1c2d3e4f50");

        public static string ComputeNameBasedGuid(string name)
        {
            byte[] ns = Namespace.ToByteArray();
            // Guid.ToByteArray stores the first three fields little-endian, and swapping them
            // gives the big-endian order the hash input uses.
            FlipTimestamp(ns);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name ?? "");
            byte[] blob = new byte[ns.Length + bytes.Length];
            Buffer.BlockCopy(ns, 0, blob, 0, ns.Length);
            Buffer.BlockCopy(bytes, 0, blob, ns.Length, bytes.Length);

            byte[] hash;
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
                hash = sha.ComputeHash(blob);

            byte[] guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50); // version 5
            // Keeps the low six bits and sets the top two to binary 10, the standard variant.
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            // Swaps the bytes back because the Guid constructor reads those fields little-endian,
            // so the formatted text shows the bytes in hash order.
            FlipTimestamp(guid);

            return new Guid(guid).ToString("D");
        }

        private static void FlipTimestamp(byte[] b)
        {
            Swap(b, 0, 3); Swap(b, 1, 2);
            Swap(b, 4, 5); Swap(b, 6, 7);
        }

        private static void Swap(byte[] b, int i, int j) { byte t = b[i]; b[i] = b[j]; b[j] = t; }
    }
}

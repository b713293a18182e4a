/*
 * Stand-in for the Daybreak library's Crypto class, which can't be had here. It hashes files and
 * opens signatures made with the private half of this stand-in's own RSA key, which only the
 * server stand-in (stubs/Server) holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Daybreak.Core
{
    public static class Crypto
    {
        private const string PublicModulus = "qW20qCgjIV2jd/MCG8t6733GtMjTv7pmIDsyxzY5XJA+xDufNcCj2su4f68s42okp1C7bBvSgCR/OXzhggHOjFgf9SFkwxRTFAZiyy2Cor/WlZR2J5ms0bg0p0i8vm+KHPYWS2e4Q7Mr9ak5FqLVKm9SxBXclWwySwIEB8MyjEzY7nbxTSlucB+CjZQvtbYHQ4qltvslw/eRAlyL079HjbC530rFmb2rx6fjOEV+NmnxrBYLsMwgR/Zmwxi3PaLlcjfv6hxfG4+oC551FDUZFmRYMLfc85mEDOFYfkNdE7+0XTlO+A/RH4Id8gx1SyjngWqY09htqZcnGFV7o5tQWw==";
        private static readonly BigInteger Modulus = ToUnsigned(Convert.FromBase64String(PublicModulus));
        private static readonly BigInteger Exponent = 65537;

        /// <summary>
        /// Hashes a file with the given algorithm (SHA-256 when null), as lower-case hex.
        /// </summary>
        public static string ComputeHash(HashAlgorithm alg, string path)
        {
            using (var hash = alg ?? SHA256.Create())
            using (var stream = File.OpenRead(path))
                return string.Concat(hash.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Applies the public key to a base64 signature, removes the PKCS#1 type-1 padding and returns
        /// the signed hash text; bigEndian false reads the signature's bytes in reverse order.
        /// </summary>
        public static string DecryptSignature(string signature, bool bigEndian = true)
        {
            byte[] bytes = Convert.FromBase64String(signature);
            if (!bigEndian)
                Array.Reverse(bytes);

            byte[] block = BigInteger.ModPow(ToUnsigned(bytes), Exponent, Modulus).ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
            if (block.Length < 11 || block[0] != 1)
                return null;

            int end = Array.IndexOf(block, (byte)0, 1);
            if (end < 9 || block.Skip(1).Take(end - 1).Any(b => b != 0xFF))
                return null;

            return Encoding.ASCII.GetString(block, end + 1, block.Length - end - 1);
        }

        private static BigInteger ToUnsigned(byte[] bigEndianBytes)
        {
            return new BigInteger(bigEndianBytes.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}

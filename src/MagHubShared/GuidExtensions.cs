using System;
using System.Text;

namespace Utils
{
    public static class GuidExtensions
    {
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// A new Guid's 16 bytes in base32: 26 characters, no padding.
        /// </summary>
        public static string NewBase32Guid()
        {
            var result = new StringBuilder(26);
            int buffer = 0, bits = 0;
            foreach (var b in Guid.NewGuid().ToByteArray())
            {
                // Older bits shift out of the int's top, but only the low pending bits are ever
                // read.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Base32Alphabet[(buffer >> bits) & 31]);
                }
            }
            // 128 bits fill 25 characters (125 bits). The 3 bits left over are padded with two
            // zero bits to make the 26th character.
            result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            return result.ToString();
        }
    }
}

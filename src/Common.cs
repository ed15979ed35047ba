using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace RKIWeb
{
    /// <summary>
    /// Hex conversions and timing shared by the key exchanges.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The 4-character status of a successful receipt reply.
        /// </summary>
        public const string ReceiptOK = "9000";

        /// <summary>
        /// Reads the hex digits of a command string, in either case, and skips everything else
        /// (spaces, dots, option text). Digits are read in pairs; a lone last digit makes a byte of
        /// its own, so "ABC" gives 0xAB, 0x0C.
        /// </summary>
        public static byte[] getByteArray(string hex)
        {
            StringBuilder digits = new StringBuilder();
            foreach (char c in hex)
            {
                if (Uri.IsHexDigit(c))
                {
                    digits.Append(c);
                }
            }
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < digits.Length; i += 2)
            {
                bytes.Add(Convert.ToByte(digits.ToString(i, Math.Min(2, digits.Length - i)), 16));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Gives the bytes as hex, two digits a byte, with no separators.
        /// </summary>
        public static string getHexStringFromBytes(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Waits the given number of milliseconds.
        /// </summary>
        public static void pause(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}

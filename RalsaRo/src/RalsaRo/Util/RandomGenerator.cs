/*
 * Draws random integers and doubles from one shared cryptographic RandomNumberGenerator created in
 * the static constructor. Each method fills a new buffer of the type's byte size and reinterprets
 * it with BitConverter.
 */
using System;
using System.Security.Cryptography;

namespace RalsaRo.Util
{
    public static class RandomGenerator
    {
        private static readonly RandomNumberGenerator generator;

        static RandomGenerator()
        {
            generator = RandomNumberGenerator.Create();
        }

        public static Int32 GetNext()
        {
            byte[] tmp = new byte[4];
            generator.GetBytes(tmp);
            // Any 32-bit pattern can occur, so the result may be negative.
            return BitConverter.ToInt32(tmp, 0);
        }

        public static UInt32 GetNextUnsigned()
        {
            byte[] tmp = new byte[4];
            generator.GetBytes(tmp);
            return BitConverter.ToUInt32(tmp, 0);
        }

        public static Int64 GetNextLong()
        {
            byte[] tmp = new byte[8];
            generator.GetBytes(tmp);
            return BitConverter.ToInt64(tmp, 0);
        }

        public static UInt64 GetNextLongUnsigned()
        {
            byte[] tmp = new byte[8];
            generator.GetBytes(tmp);
            return BitConverter.ToUInt64(tmp, 0);
        }

        public static double GetNextDouble()
        {
            byte[] tmp = new byte[8];
            generator.GetBytes(tmp);
            // Dividing by 0x800 (2^11) keeps the top 53 bits, and dividing by 2^53 scales them
            // into [0, 1).
            return (BitConverter.ToUInt64(tmp, 0) / 0x800UL)/ (double)(1UL << 53);
        }
    }
}

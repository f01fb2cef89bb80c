// Stand-in for the key helpers of Xsa.SystemConfig. A stand-in: mangling is an XOR with a
// pseudo-random sequence seeded by the mask, so mangling twice with the same mask gives the value
// back. The maker's key constants can't be had: MangledKeyConstants holds empty arrays only, and
// no key is made up for them.
using System;
using System.Collections.Generic;

namespace Xsa.SystemConfig
{
    #region Mangling

    /// <summary>
    /// Mangles keys with reproducible pseudo-random sequences.
    /// </summary>
    public static class KeyMangler
    {
        /// <summary>A reproducible pseudo-random sequence shared by every caller.</summary>
        public static readonly RandomSequence GenericRandomSequence = new RandomSequence(0x2014);

        /// <summary>XORs each integer with the sequence seeded by the mask; null gives empty.</summary>
        public static int[] MangleIntegers(int[] values, int mask)
        {
            if (values == null)
            {
                return new int[0];
            }
            Random random = new Random(mask);
            int[] result = new int[values.Length];
            for (int ii = 0; ii < values.Length; ii++)
            {
                result[ii] = values[ii] ^ random.Next();
            }
            return result;
        }

        /// <summary>XORs each byte with the sequence seeded by the mask; null gives empty.</summary>
        public static byte[] MangleBytes(byte[] values, int mask)
        {
            if (values == null)
            {
                return new byte[0];
            }
            Random random = new Random(mask);
            byte[] result = new byte[values.Length];
            for (int ii = 0; ii < values.Length; ii++)
            {
                result[ii] = (byte)(values[ii] ^ random.Next(256));
            }
            return result;
        }
    }

    /// <summary>
    /// A seeded pseudo-random sequence of non-negative integers, safe across threads.
    /// </summary>
    public sealed class RandomSequence
    {
        private readonly Random _random;

        internal RandomSequence(int seed)
        {
            _random = new Random(seed);
        }

        /// <summary>The next integer of the sequence.</summary>
        public int Next()
        {
            lock (_random)
            {
                return _random.Next();
            }
        }
    }

    #endregion

    #region Keys

    /// <summary>
    /// The maker's mangled key pieces: all empty here, since they can't be had.
    /// </summary>
    public static class MangledKeyConstants
    {
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key4_HI = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key4_IF = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly byte[] Key4_BF = new byte[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key4_IR = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly byte[] Key4_BR = new byte[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key5_IR = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly byte[] Key5_BR = new byte[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key6_HI = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key6_IF = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly byte[] Key6_BF = new byte[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly int[] Key6_IR = new int[0];
        /// <summary>Key piece (empty).</summary>
        public static readonly byte[] Key6_BR = new byte[0];
    }

    /// <summary>
    /// Joins key pieces into one key.
    /// </summary>
    public static class KeyDemangler
    {
        /// <summary>Joins the pieces in order: an int[] as its bytes, a byte[] as it is.</summary>
        public static byte[] DemangleKey(List<object> pieces)
        {
            List<byte> key = new List<byte>();
            foreach (object piece in pieces)
            {
                if (piece is byte[] bytes)
                {
                    key.AddRange(bytes);
                }
                else if (piece is int[] integers)
                {
                    foreach (int value in integers)
                    {
                        key.AddRange(BitConverter.GetBytes(value));
                    }
                }
                else
                {
                    throw new ArgumentException("A key piece must be int[] or byte[]");
                }
            }
            return key.ToArray();
        }
    }

    #endregion
}

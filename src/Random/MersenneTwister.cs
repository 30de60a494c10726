using System;

namespace Subspace.Net2.Random
{
    /// <summary>
    /// MT19937 Mersenne Twister, used to pick the VIE login key
    /// WARNINIG: This PRNG is not cryptographically secure
    /// </summary>
    [System.CLSCompliant(false)]
    public class MersenneTwister
    {
        private const int N = 624;
        private const int M = 397;
        private const uint MATRIX_A = 0x9908b0df;
        private const uint UPPER_MASK = 0x80000000;
        private const uint LOWER_MASK = 0x7fffffff;
        private uint[] mt = new uint[N];
        private int mti;

        public MersenneTwister(uint seed)
        {
            mt[0] = seed;
            for (mti = 1; mti < N; mti++)
            {
                mt[mti] = 1812433253 * (mt[mti - 1] ^ (mt[mti - 1] >> 30)) + (uint)mti;
            }
        }

        /// <summary>
        /// Gets the next tempered 32 bit value shifted right by one, so it is never negative
        /// </summary>
        public int Next()
        {
            if (mti >= N)
            {
                for (int k = 0; k < N; k++)
                {
                    uint y = (mt[k] & UPPER_MASK) | (mt[(k + 1) % N] & LOWER_MASK);
                    mt[k] = mt[(k + M) % N] ^ (y >> 1) ^ ((y & 1) * MATRIX_A);
                }
                mti = 0;
            }

            uint x = mt[mti++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680;
            x ^= (x << 15) & 0xefc60000;
            x ^= x >> 18;
            return (int)(x >> 1);
        }
    }
}

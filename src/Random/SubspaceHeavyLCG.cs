using System;

namespace Subspace.Net2.Random
{
    /// <summary>
    /// Linear Congruential Generator used by Subspace
    /// WARNINIG: This PRNG is incredibly weak in a cryptographic sense
    /// Heavy LCG operating on unsigned shorts with 5 carry over used for staggering shorts
    /// and 7 carry over used for staggering ints/longs
    /// </summary>
    [System.CLSCompliant(false)]
    public class SubspaceHeavyLCG
    {
        // 0x7fffffff / 16807; its reciprocal, scaled by 2^48, divides by a multiply and a shift
        private const uint DIVISOR = 127773;
        private const uint DIVISOR_RECIPROCAL = 2202930015;
        private uint s;

        public SubspaceHeavyLCG()
        {
            seed(0);
        }

        public SubspaceHeavyLCG(uint newSeed)
        {
            seed(newSeed);
        }

        /// <summary>
        /// Gets the next value in the pseudorandom sequence
        /// </summary>
        /// <returns></returns>
        public ushort getNextE()
        {
            // Because 0x7fffffff = 16807*127773 + 2836, s%q*16807 - (s/q)*2836 is s*16807 mod
            // 0x7fffffff computed without overflow.
            uint i = s;
            // i / DIVISOR, done as a multiply by the scaled reciprocal and a right shift of 48.
            s = (uint)(int)((long)((ulong) i * DIVISOR_RECIPROCAL) >> 48);
            s = (s >> 31) + s;
            s = i % DIVISOR * 16807 - s * 2836 + 123;
            // Wraps non-positive results back into 1..0x7fffffff.
            if ((int)s <= 0) s += 0x7fffffff;
            // Only the low 16 bits are returned; the full state carries on.
            return (ushort)s;
        }

        public ushort getNextG()
        {
            throw new NotImplementedException();
        }

        public void seed(uint newSeed)
        {
            s = newSeed;
        }
    }
}

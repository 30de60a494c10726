/*
 * Produces 15-bit pseudo-random values from 0 to 32767, using a 32-bit linear congruential state
 * kept modulo 2^32; seed 0 first yields 2471.
 */
using System;

namespace Subspace.Net2.Random
{
    [CLSCompliant(false)]
    public class SubspaceLightLCG
    {
        uint s;

        public SubspaceLightLCG()
        {
            seed(0);
        }

        public SubspaceLightLCG(uint newSeed)
        {
            seed(newSeed);
        }

        public UInt16 getNext()
        {
            s = s * 214013 + 2531011;
            return (UInt16)((s >> 10) & 0x7fff);
        }

        public void seed(uint newSeed)
        {
            s = newSeed;
        }
    }
}

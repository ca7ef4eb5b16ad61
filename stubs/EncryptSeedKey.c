/* Stand-in for EncryptSeedKey.dll, the unit maker's seed-key library, which is not to be had.
   GenerateKeyEx turns the seed into a key of the same length by a stand-in rule,
   key[i] = (seed[i] ^ 0xA5) + i, which the stand-in ECU (StandInEcu.cs) checks. It is no real
   key algorithm. The security level and the variant are not used. */
#include <stdint.h>

uint32_t GenerateKeyEx(const uint8_t *seed, uint32_t seedSize, uint32_t securityLevel,
                       const char *variant, uint8_t *key, uint32_t maxKeySize,
                       uint32_t *actualKeySize)
{
    (void)securityLevel;
    (void)variant;
    *actualKeySize = 0;
    if (seedSize > maxKeySize)
        return 1;
    for (uint32_t i = 0; i < seedSize; i++)
        key[i] = (uint8_t)((seed[i] ^ 0xA5) + i);
    *actualKeySize = seedSize;
    return 0;
}

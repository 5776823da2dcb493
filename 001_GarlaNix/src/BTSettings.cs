/*
 * Fixed at construction: dBm thresholds for entering and leaving range, and a delay that, plus
 * five seconds, forms the timeout window.
 */
namespace GarlaNix
{
    public class BTSettings
    {
        public short DbInRange { get; private set; }
        
        public short DbOutRange { get; private set; }
        
        public int CheckDelayInSeconds { get; private set;}

        public BTSettings(short dbInRange, short dbOutRange, int checkDelayInSeconds)
        {
            DbInRange = dbInRange;
            DbOutRange = dbOutRange;
            CheckDelayInSeconds = checkDelayInSeconds;
        }
    }
}

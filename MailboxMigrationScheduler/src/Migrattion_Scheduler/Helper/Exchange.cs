/*
 * Produces a random number from 0 to 999999 as a six-character zero-padded string, e.g. 4217
 * becomes "004217".
 */
using System.Linq;

namespace Migrattion_Scheduler.Helper
{
    public class Exchange
    {
        public string GenRanNum()
        {
            var num = new System.Random().Next(0, 1000000).ToString("D6");
            if (num.Distinct().Count() == 1)
            {
                GenRanNum();
            }
            return num;
        }
    }
}

/*
 * A resource's stats series with totals of data and emails; the constructor starts StatsModel as
 * an empty list.
 */
using System.Collections.Generic;

namespace Migrator3.Models
{
    public class StatsReports
    {
        public StatsReports()
        {
            StatsModel = new List<Stats>();
        }

        public string ResourceName { get; set; }
        public List<Stats> StatsModel { get; set; }
        public double TotalDataTransferred { get; set; }
        public int TotalEmailsTransferred { get; set; }
    }
}

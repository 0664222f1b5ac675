/*
 * A list of StatsReports, which the constructor creates empty so it starts non-null.
 */
using System.Collections.Generic;

namespace Migrator3.Models
{
    public class BillingStatsReportModel
    {
        public BillingStatsReportModel()
        {
            BillingStatsReport = new List<StatsReports>();
        }

        public List<StatsReports> BillingStatsReport { get; set; }
    }
}

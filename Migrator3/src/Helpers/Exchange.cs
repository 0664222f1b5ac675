namespace Migrator3.Helpers
{
    /// <summary>
    /// The scheduler's Exchange helper under the web app's name.
    /// </summary>
    public class Exchange : Migrattion_Scheduler.Helper.Exchange
    {
    }
}

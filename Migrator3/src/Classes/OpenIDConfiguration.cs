namespace Migrator3.Classes
{
    /// <summary>
    /// The scheduler's discovery document model under the web app's name.
    /// </summary>
    public class OpenIDConfiguration : Migrator_Scheduler.Models.TokenConfiguration
    {
    }
}

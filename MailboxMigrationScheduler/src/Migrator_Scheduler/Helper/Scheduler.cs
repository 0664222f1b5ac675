/*
 * Declares an empty Scheduler class with no fields or methods.
 */
namespace Migrator_Scheduler.Helper
{
    class Scheduler
    {
    }
}

/*
 * Declares an empty class that has only a parameterless constructor.
 */
using Migrator_Scheduler.DataAccessLayer;
using Migrator_Scheduler.Models;

namespace Migrator_Scheduler.BusinessLayer
{
    class AuditlogsBusinessLayer
    {
        public AuditlogsBusinessLayer()
        {

        }

    }
}

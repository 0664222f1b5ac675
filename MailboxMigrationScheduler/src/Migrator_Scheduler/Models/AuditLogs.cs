/*
 * Carries one audit entry: who acted, the action and its type, its target, a description and when.
 */
using System;

namespace Migrator_Scheduler.Models
{
    public class AuditLogs
    {
        public string ActionBy { get; set; }
        public string Action { get; set; }
        public string ActionType { get; set; }
        public string ActionOn { get; set; }
        public string ActionDescription { get; set; }
        public DateTime ActionDateTime { get; set; }
    }
}

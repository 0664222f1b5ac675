/*
 * One logged exception: where it arose (controller, action, attribute), its text and when.
 */
using System;

namespace Migrator3.Models
{
    public class Exceptionlog
    {
        public int Id { get; set; }
        public string Controller { get; set; }
        public string ActionName { get; set; }
        public string Attribute { get; set; }
        public string Exp { get; set; }
        public DateTime DateTime { get; set; }
    }
}

/*
 * Writes and lists controller exception records through DALExceptions. It also exposes bulk
 * deletion of error logs and audit logs through the same data class.
 */
using System.Collections.Generic;
using Migrator3.DataAccessLayer;
using Migrator3.Models;

namespace Migrator3.BusinessLayer
{
    public class ExceptionBusinessLayer
    {
        private readonly DALExceptions _dal;

        public ExceptionBusinessLayer()
        {
            _dal = new DALExceptions();
        }

        public void AddExceptionLog(string controllerName, string actionName, string attributes, string ex)
        {
            // The exception arrives as a string. Callers in LicenseBusinessLayer pass
            // ex.ToString(), which keeps the type, message and stack trace.
            var exceptionItem = new Exceptionlog
            {
                Controller = controllerName,
                ActionName = actionName,
                Attribute = attributes,
                Exp = ex
            };

            // Unlike AddErrorLog, there is no try/catch here, so a failure in the data layer
            // reaches the caller.
            _dal.AddException(exceptionItem);
        }

        public List<Exceptionlog> ListException(int page, int pageSize)
        {
            return _dal.ListExceptionLogs(page, pageSize);
        }

        public bool DeleteErrorLogs()
        {
            return _dal.DeleteErrorLogs();
        }

        public bool DeleteAuditLogs()
        {
            return _dal.DeleteAuditLogs();
        }

    }
}

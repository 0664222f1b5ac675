/*
 * Records, lists and counts error-log entries through DALErrorLogs. Adding a log never lets an
 * exception escape, so callers can log from their own error paths without a second failure.
 */
using System;
using System.Collections.Generic;
using Migrator3.DataAccessLayer;
using Migrator3.Models;

namespace Migrator3.BusinessLayer
{
   public class ErrorLogsBusinessLayer
    {

        private readonly DALErrorLogs _dal;

        public ErrorLogsBusinessLayer()
        {
            _dal = new DALErrorLogs();
        }

        public void AddErrorLog(string ErrorName,string mailboxName,string domainName,string errorDescription)
        {
            // Any exception, including one from the data layer, is caught and dropped. The result
            // of AddErrorLogs is discarded too, so the caller cannot tell whether the write
            // succeeded.
            try
            {
                // The mailboxName parameter is stored in the MailboxAddress property.
                ErrorLogs errorlog = new ErrorLogs
                {
                    ErrorName = ErrorName,
                    MailboxAddress = mailboxName,
                    DomainName = domainName,
                    ErrorDescription = errorDescription

                };
                var result = _dal.AddErrorLogs(errorlog);
            }
            catch (Exception)
            {
                
            }
        }

        public List<ErrorLogs> ListErrorLogs(string errortype, int pageSize, int currentPage, string domainName)
        {
            return _dal.ListErrorLogs(errortype, pageSize, currentPage, domainName);
        }

        public int CountErrorLogs(string errortype, int pageSize, int currentPage, string domainName)
        {
            return _dal.CountErrorLogs(errortype, pageSize, currentPage, domainName);
        }



    }
}

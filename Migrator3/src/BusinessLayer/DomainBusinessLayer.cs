/*
 * Thin business layer over DALDomain: every method forwards to one private data-access instance,
 * at most wrapping its arguments first. Lookups by id, GUID or name all go through the same
 * GetDomain call. That call receives a Domain object with just one field filled, and the data
 * layer matches on whichever field is set. The existence check and the id-by-name lookup are built
 * on that same call. Scheduling, statistics and server-verification calls pass straight through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Migrator3.DataAccessLayer;
using Migrator3.Models;

namespace Migrator3.BusinessLayer
{
    public class DomainBusinessLayer
    {
        private readonly DALDomain _dal;

        public DomainBusinessLayer()
        {
            _dal = new DALDomain();
        }




        public void AddUpdate(Domain d)
        {
            // Catches and rethrows unchanged. A bare throw keeps the original stack trace, so
            // callers see the data layer's exception as if no handler were here.
            try
            {
                _dal.AddUpdate(d);
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Page and pageSize go to the data layer as given, with no range check here.
        /// </summary>
        public IEnumerable<DomainView> ListDomains(int adminId,string domainName, int stateId, int page, int pageSize)
        {
            return _dal.ListDomains(adminId,domainName, stateId, page, pageSize);
        }
        public int GetDomainsCount(int adminId ,string domainName,int stateId, int page, int pageSize)
        {
            return _dal.CountDomains(adminId,domainName, stateId, page, pageSize);
        }

        public MailboxStats GetDomainStats(int domainId, DateTime? dateTime)
        {
            return _dal.GetDomainStats(domainId, dateTime);
        }

        public string VerifyServer(string server, int port, string portType, int domainId)
        {
            return _dal.VerifyServer(server, port, portType, domainId);
        }

        public StatusModel VerifyServerEWS(int domainId, string username, string password, string ewsUrl)
        {
            return _dal.VerifyServerEWS(domainId, username, password, ewsUrl);
        }

        public string VerifyExchangeCredentials(string exchangeServer, string userName, string password, int domainId)
        {
            return _dal.VerifyExchangeCredentials(exchangeServer, userName, password, domainId);
        }

        /// <summary>
        /// Only DomainId is set. GetDomainByGuid and CheckExistance reuse the same data call by
        /// filling a different field.
        /// </summary>
        public Domain GetDomain(int domainid)
        {
            var domain = new Domain
            {
                DomainId = domainid
            };

            return _dal.GetDomain(domain);
        }

        public Domain GetDomainByGuid(string domainGuid)
        {
            var domain = new Domain
            {
                DomainGuid = domainGuid
            };

            return _dal.GetDomain(domain);
        }

        public bool DeleteDomain(int domainId)
        {
            return _dal.DeleteDomain(domainId);
        }

        public bool CheckExistance(string domainName)
        {
            var domain = new Domain
            {
                DomainName = domainName
            };

            // A null result means no domain has that name. Any non-null object counts as existing.
            var result = _dal.GetDomain(domain);
            return result != null;
        }

        public int GetDomainIdByServerNames(string domainName)
        {
            var domain = new Domain
            {
                DomainName = domainName,
                

            };


            // The result is dereferenced directly. If the lookup returns null, as CheckExistance
            // allows for, this line throws NullReferenceException instead of returning an id.
            return _dal.GetDomain(domain).DomainId;
        }
        public void SchedulerUpdate()
        {
            _dal.SchedulerUpdate();
        }

        public void CompleteDomain(int domainId)
        {
            _dal.CompleteDomain(domainId);
        }

        public Domain GetDomainbyAdmin(int adminid)
        {
            // Takes the first domain in whatever order ListDomain yields. Returns null when the
            // admin has none.
            var domain = _dal.ListDomain(adminid).FirstOrDefault();
            return domain;
        }

        public bool AddScheduler(Domain domain)
        {
            return _dal.AddScheduler(domain);
        }

        public bool DeleteScheduler(Domain domain)
        {
            return _dal.DeleteScheduler(domain);
        }


    }
}

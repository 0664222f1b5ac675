/*
 * Drives the scheduler three ways against the shared web fixture: through the site's run-now
 * action, through the scheduler assembly's own data-access class, and as a separate process
 * started under mono. The scheduler:: alias names types from that assembly next to the Migrator3
 * ones. Each test reads its result back through the business layer, or through the process's error
 * stream and exit code.
 */
extern alias scheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Migrator3.BusinessLayer;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>
    /// xUnit runs the classes of the "web" collection one at a time and injects the same WebApp
    /// into each constructor.
    /// </summary>
    [Collection("web")]
    public class SchedulerTests
    {
        private readonly WebApp _app;

        public SchedulerTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void RunNowStartsTheDomainsTaskAndTheSchedulerRefusesUnderTheLicence()
        {
            var browser = _app.Admin();
            WebApp.Post(browser, "/Domain/AddDomain", "DomainName", "runnow.test");
            var domains = new DomainBusinessLayer();
            var id = domains.GetDomainIdByServerNames("runnow.test");

            Assert.Equal("true", WebApp.Get(browser, "/Domain/TriggerDomain/" + id));

            var errors = new ErrorLogsBusinessLayer();
            // Polls once a second for at most 60 tries, so the wait ends after about a minute or
            // as soon as the error row appears.
            for (var i = 0; i < 60 && !errors.ListErrorLogs(null, 100, 1, null).Any(e => e.ErrorName == "License Expired"); i++)
            {
                Thread.Sleep(1000);
            }
            Assert.Contains(errors.ListErrorLogs(null, 100, 1, null), e => e.ErrorName == "License Expired" && e.ErrorDescription.Contains("has expired"));
            Assert.Equal(5, domains.GetDomain(id).StateId);
        }

        [Fact]
        public void ADomainListedByTheSchedulerKeepsItsExchangePasswordWhenItsStateIsSet()
        {
            var domain = _app.MailboxDomain("liststate.test", d => d.TargetExchangePassword = "admin-pw");
            var dal = new scheduler::Migrator_Scheduler.DataAccessLayer.DALDomain();

            // Single throws unless exactly one listed domain has this id, so the lookup is checked
            // as well.
            dal.UpdateState(dal.ListDomain(0).Single(d => d.DomainId == domain.DomainId), 7);

            Assert.Equal("admin-pw", new DomainBusinessLayer().GetDomain(domain.DomainId).TargetExchangePassword);
        }

        [Fact]
        public void WithoutADomainIdTheSchedulerStopsWithItsError()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(_app.RunDir, "install", "Scheduler", "MailboxMigrationScheduler.exe"))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            var scheduler = Process.Start(start);
            // The error stream is read to its end before WaitForExit, because waiting first can
            // block if the process fills the pipe.
            var error = scheduler.StandardError.ReadToEnd();
            scheduler.WaitForExit();

            Assert.Contains("No Domain is assigned to scheduler", error);
            Assert.NotEqual(0, scheduler.ExitCode);
        }
    }
}

/*
 * Gives every derived controller shared access to the business layers and an AppSetting. Each
 * business layer sits behind a Lazy wrapper, so a controller instance builds only the layers its
 * actions read through Value, and builds each of those at most once.
 */
using System;
using System.Web.Mvc;
using Migrator3.BusinessLayer;
using Migrator3.Helpers;

namespace Migrator3.Controllers
{
    /// <summary>
    /// Controller Base Class
    /// </summary>
    public class ControllerBase : Controller
    {
        public ControllerBase()
        {
        }

        /// <summary>
        /// Lazy in its default thread-safe mode runs the factory on the first Value access and
        /// returns that same instance for the rest of this controller's life; every Lazy field
        /// below follows the same rule.
        /// </summary>
        protected readonly Lazy<ConfigurationBusinessLayer> _configurationBusinessLayer =
            new Lazy<ConfigurationBusinessLayer>(() => new ConfigurationBusinessLayer());

        protected readonly Lazy<MessagesBussinessLayer> _messagesBusinessLayer =
            new Lazy<MessagesBussinessLayer>(() => new MessagesBussinessLayer());

        protected readonly Lazy<DomainBusinessLayer> _domainBusinessLayer =
            new Lazy<DomainBusinessLayer>(() => new DomainBusinessLayer());

        protected readonly Lazy<UserBusinessLayer> _userBusinessLayer =
            new Lazy<UserBusinessLayer>(() => new UserBusinessLayer());

        protected readonly Lazy<DomainPermissionBusinessLayer> _domainPermissionBusinessLayer =
            new Lazy<DomainPermissionBusinessLayer>(() => new DomainPermissionBusinessLayer());

        protected readonly Lazy<ExceptionBusinessLayer> _exceptionBusinessLayer =
            new Lazy<ExceptionBusinessLayer>(() => new ExceptionBusinessLayer());

        protected readonly Lazy<ErrorLogsBusinessLayer> _errorLogBusinessLayer =
            new Lazy<ErrorLogsBusinessLayer>(() => new ErrorLogsBusinessLayer());

        protected readonly Lazy<EmailRecordBusinessLayer> _emailBusinessLayer =
            new Lazy<EmailRecordBusinessLayer>(() => new EmailRecordBusinessLayer());

        protected readonly Lazy<MailboxBusinessLayer> _mailboxBusinessLayer =
            new Lazy<MailboxBusinessLayer>(() => new MailboxBusinessLayer());

        protected readonly Lazy<LicenseBusinessLayer> _licenseBusinessLayer =
            new Lazy<LicenseBusinessLayer>(() => new LicenseBusinessLayer());

        protected readonly Lazy<AuditLogsBusinessLayer> _auditLogsBusinessLayer =
            new Lazy<AuditLogsBusinessLayer>(() => new AuditLogsBusinessLayer());

        protected readonly Lazy<StateBusinessLayer> _stateBusinessLayer =
            new Lazy<StateBusinessLayer>(() => new StateBusinessLayer());

        /// <summary>
        /// Unlike the business layers, AppSetting is built eagerly whenever a derived controller is
        /// constructed, whether or not an action uses it.
        /// </summary>
        protected readonly AppSetting _appSetting = new AppSetting();
    }
}

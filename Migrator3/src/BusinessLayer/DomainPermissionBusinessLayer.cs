/*
 * Stores and checks per-user domain permissions through DALDomainPermissions. The permission is
 * held as a string, not a bool.
 */
using System;
using Migrator3.DataAccessLayer;
using Migrator3.Models;
namespace Migrator3.BusinessLayer
{
    public class DomainPermissionBusinessLayer
    {
        private readonly DALDomainPermissions _dal;

        public DomainPermissionBusinessLayer()
        {
            _dal = new DALDomainPermissions();
        }

        public void DomainPermission_Add(int domainId, int userId, String permission)
        {
            DomainPermission domainpermission = new DomainPermission();
            domainpermission.DomainId = domainId;
            domainpermission.UserId = userId;
            domainpermission.Permission = permission;
            _dal.DomainPermission_AddUpdate(domainpermission);
        }
        public bool CheckPermission(int domainId, int userId)
        {
            DomainPermission domainpermission = new DomainPermission();
            domainpermission.DomainId = domainId;
            domainpermission.UserId = userId;
            // Access is granted only when the stored string is exactly "True", compared
            // case-sensitively, so "true" denies. The object returned by DomainPermission_Get is
            // dereferenced directly, so a null return would throw.
            return _dal.DomainPermission_Get(domainpermission).Permission == "True";

        }

    }
}

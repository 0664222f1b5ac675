/*
 * Wraps the data-access classes for system users: login checks, lookup, adding, updating,
 * deleting, and paged listing with a count. It also checks role permissions on controller actions
 * and handles domain administration. A single DALSystemUser created in the constructor serves the
 * user calls, while the domain, permission and action DAL objects are created per call. Usernames
 * are lowercased before every DAL call so that stored and queried names agree. Domains come out of
 * DomainsSelectListItem with AdminId 0; AddAdminToDomain then writes a user id into AdminId, and
 * ListSystemUsers reads the domain name back for DomainAdmin users.
 */
using Migrator3.DataAccessLayer;
using Migrator3.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Migrator3.BusinessLayer
{
    public class UserBusinessLayer
    {
        #region [ -- FIELDS AND CONSTRUCTORS -- ]

        /// <summary>
        /// -- fields and constructors --
        /// </summary>
        private readonly DALSystemUser _dal;

        public UserBusinessLayer()
        {
            _dal = new DALSystemUser();
        }

        #endregion

        #region [ --  VERIFY SYSTEM USER  -- ]

        /// <summary>
        /// verify system user
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public Tuple<bool, int, int> VerifySystemUser(string userName, string password)
        {
            // Lowercasing matches how AddUser stores names. A null userName throws here, because
            // nothing in this method catches it.
            var model = new SystemUser { UserName = userName.ToLower(), UserPassword = password };
            model = _dal.GetUser(model);
            if (model != null)
            {
                // The tuple holds (found, UserId, RoleId). A miss gives (false, 0, 0), so callers
                // must check Item1 before trusting the ids.
                return new Tuple<bool, int, int>(true, model.UserId, model.RoleId);
            }
            else
                return new Tuple<bool, int, int>(false, 0, 0);
        }

        #endregion

        #region [ --  GET SYSTEM USER  -- ]

        /// <summary>
        /// get system user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public SystemUser GetUser(int userId, string userName)
        {
            try
            {
                var model = new SystemUser();
                // When userName is non-null it takes precedence and userId is ignored; the id is
                // used only when no name is given.
                if (userName != null)
                {
                    model.UserName = userName.ToLower();
                    model = _dal.GetUser(model);
                }
                else
                {
                    model.UserId = userId;
                    model = _dal.GetUser(model);
                }
                return model;
            }
            catch (Exception)
            {
                // Any failure in the lookup is turned into null, the same result as a user that
                // does not exist.
                return null;
            }
        }
        #endregion

        #region [ --  ADD USER  -- ]

        /// <summary>
        /// add new user
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="roleId"></param>
        /// <returns></returns>
        public bool AddUser(string userName, string password, int roleId)
        {
            // UserId 0 goes with a new record here. UpdateUser sends the same model shape, with an
            // existing id, through the same AddUser call.
            var model = new SystemUser
            {
                UserId = 0,
                UserName = userName.ToLower(),
                UserPassword = password,
                RoleId = roleId
            };
            return _dal.AddUser(model);
        }

        #endregion

        #region [ --  UPDATE USER  -- ]

        /// <summary>
        /// update user
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public void UpdateUser(int userid, string userName, string password)
        {
            var model = new SystemUser
            {
                UserId = userid,
                UserName = userName.ToLower(),
                UserPassword = password
            };
            // The bool result of AddUser is discarded, so the caller of UpdateUser gets no success
            // signal.
            _dal.AddUser(model);
        }

        #endregion

        #region [ --  CheckMenuRole  -- ]

        /// <summary>
        /// check whether a role may use a controller action
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <param name="roleId"></param>
        /// <returns></returns>
        public bool CheckMenuRole(string actionName, string controllerName, int roleId)
        {
            try
            {
                var dalControllerAction = new DALControllerActions();
                var dalPermission = new DALPermissions();
                var permissionModel = new Permissions();

                var actionModel = new ControllerAction();
                actionModel.ActionName = actionName;
                actionModel.ControllerName = controllerName;
                // The action is looked up by its controller and action names to get the ActionId
                // that the permission table is keyed on.
                actionModel = dalControllerAction.ControllerAction_Get(actionModel);

                // If the action lookup returned null, this line throws, and the catch turns that
                // into false.
                permissionModel.ActionId = actionModel.ActionId;
                permissionModel.RoleId = roleId;
                permissionModel = dalPermission.Permissions_Get(permissionModel);

                // Permission is a string compared exactly with "True". So "true", "TRUE" or a null
                // value all deny access.
                if (permissionModel.Permission == "True")
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Every error denies access, so a role is allowed only when both lookups succeed
                // and the flag reads "True".
                return false;
            }
        }

        #endregion

        #region [ --  LIST SYSTEM USERS  -- ]

        /// <summary>
        /// -- list system users --
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="roleId"></param>
        /// <returns></returns>
        public IEnumerable<SystemUser> ListSystemUsers(string userName, int roleId, int page, int pageSize)
        {
            var users = _dal.SystemUsers_List(userName, roleId, page, pageSize);
            foreach (var systemUser in users)
            {
                // Only users with the DomainAdmin role get DomainName filled in. The field is left
                // as the DAL returned it for everyone else.
                if (systemUser.RoleId == (int)UserRoleType.DomainAdmin)
                {
                    var dalDomain = new DALDomain();
                    // Only the first domain listed for this user is used. A user with no domain
                    // keeps DomainName unset.
                    var adminDomain = dalDomain.ListDomain(systemUser.UserId).FirstOrDefault();
                    if (adminDomain != null) systemUser.DomainName = adminDomain.DomainName;
                }
            }
            return users;
        }

        public int CountSystemUsers(string userName, int roleId, int page, int pageSize)
        {
            // The paging arguments are passed through unchanged with the same filters as
            // ListSystemUsers, so the two calls should get matching values.
            return _dal.SystemUsers_Count(userName, roleId, page, pageSize);
        }

        /// <summary>
        /// delete system user
        /// </summary>
        /// <param name="userId"></param>

        public void DeleteUser(int userId)
        {
            _dal.DeleteUser(userId);
        }
        #endregion

        #region [ --  LIST DOMAINS AS SLECT LIST ITEMS  -- ]

        /// <summary>
        /// -- list domains as select list itmes --
        /// </summary>
        /// <returns></returns>
        public List<SelectListItem> DomainsSelectListItem()
        {
            var dalDomain = new DALDomain();
            // Only domains whose AdminId is 0 are kept. A domain therefore drops out of this list
            // once AddAdminToDomain has stored a nonzero user id in it. The results are sorted by
            // name.
            var domains = dalDomain.ListDomain(0).Where(a => a.AdminId.Equals(0)).OrderBy(a => a.DomainName);
            var list = new List<SelectListItem>();
            foreach (var domain in domains)
            {
                // Value carries the id as text, so DomainId 7 becomes "7" and the caller must
                // parse it back before calling AddAdminToDomain.
                list.Add(new SelectListItem
                {
                    Text = domain.DomainName,
                    Value = domain.DomainId.ToString()
                });
            }
            return list;
        }

        #endregion

        #region [ --  ADD ADMIN TO DOMAIN  -- ]

        /// <summary>
        /// -- add admin to domain --
        /// </summary>
        /// <param name="domainId"></param>
        /// <param name="userId"></param>
        public void AddAdminToDomain(int domainId, int userId)
        {
            var model = new Domain
            {
                DomainId = domainId
            };
            var dalDomain = new DALDomain();
            // The domain is loaded first so that AddUpdate receives all its other fields
            // unchanged. If GetDomain returns null, the next line throws.
            model = dalDomain.GetDomain(model);
            model.AdminId = userId;
            dalDomain.AddUpdate(model);
        }

        #endregion

        #region [ --  List Gmail Services  -- ]

        public List<GoogleServices> ListServices()
        {
            var list = _dal.ListServices();
            try
            {
                // An empty list is returned as null, so callers must check for null rather than
                // for an empty list.
                if (list.Any())
                {
                    {
                        return list;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                // The catch rethrows unchanged. A null list from the DAL makes Any throw
                // ArgumentNullException, which reaches the caller.
                throw;
            }
        }
        #endregion
    }
}

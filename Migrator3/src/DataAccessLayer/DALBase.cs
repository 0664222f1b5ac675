/*
 * Base for data access classes, giving each subclass its own connection string, password encryptor
 * and settings object.
 */
using Migrator3.Helpers;
using Migrator3.Security;
using System.Data.SQLite;

namespace Migrator3.DataAccessLayer
{
    public class DALBase
    {
        protected readonly string _connectionString = new AppSetting().GetConnectionString();
        protected readonly SecurePassword _securePassword = new Security.SecurePassword();
        protected readonly AppSetting _setting = new AppSetting();
    }
}

/*
 * Reads and updates configuration data in SQLite: sections in their stored display order, the
 * settings of one section, single settings matched by Name, and the state of rows in tblServices.
 * Each method opens and disposes its own connection and binds every value as a command parameter.
 * Database errors are logged through ExceptionBusinessLayer and reported to the caller as null or
 * false, not thrown. The grouped methods for SMTP and the Google credential sets call UpdateConfig
 * once per setting, in a fixed order, and stop at the first call that returns false.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Migrator3.DataAccessLayer
{
    public class DALConfigurations:DALBase
    {

        #region Configuration

        /// <summary>
        /// Returns every row of tblConfigSections sorted ascending by OrderBy, or null if any
        /// database step throws; an empty table gives an empty list rather than null.
        /// </summary>
        public List<ConfigSection> ListSection()
        {
            var configSection = new List<ConfigSection>();
            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                using (cn)
                {
                    string cmdText = "Select * FROM tblConfigSections ORDEr BY OrderBy ASC";

                    SQLiteCommand cmd = new SQLiteCommand(cmdText, cn);
                    cn.Open();
                    using (cmd)
                    {
                        var sdr = cmd.ExecuteReader();
                        using (sdr)
                        {
                            while (sdr.Read())
                            {
                                var section = new ConfigSection();

                                section.Id = Convert.ToInt32(sdr["Id"]);
                                section.Name = Convert.ToString(sdr["Name"]);
                                section.OrderBy = Convert.ToInt32(sdr["OrderBy"]);
                                section.ActionName = Convert.ToString(sdr["ActionName"]);
                                // The IconPath column feeds the Icon property, so the two names
                                // differ between table and model.
                                section.Icon = Convert.ToString(sdr["IconPath"]);
                                configSection.Add(section);
                            }

                        }
                        // The return sits inside the using blocks, so the reader, command and
                        // connection are all disposed before the caller gets the list.
                        return configSection;
                    }
                }
            }
            catch (Exception ex)
            {
                // Closing is attempted and any error from it is ignored, so the failure is still
                // logged and null still returned.
                try
                {
                    cn.Close();
                }
                catch (Exception e) { }
                ExceptionBusinessLayer exception = new ExceptionBusinessLayer();
                exception.AddExceptionLog("Configuration", "ListSection", "DataBase Error", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the settings whose ConfigSectionId equals SectionId, sorted by OrderBy; a
        /// section with no rows gives an empty list, and a database error gives null.
        /// </summary>
        public List<Config> GetConfig(int SectionId)
        {

            var Configurations = new List<Config>();
            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                using (cn)
                {
                    string cmdText = null;

                    if (SectionId != 0)
                    {
                        cmdText = "Select * FROM tblConfig WHERE ConfigSectionId = @SectionId ORDER BY OrderBy ASC";
                    }


                    SQLiteCommand cmd = new SQLiteCommand(cmdText, cn);
                    // The value is bound by name to the @SectionId placeholder in the query text.
                    cmd.Parameters.AddWithValue("@SectionId", SectionId);
                    cn.Open();
                    using (cmd)
                    {
                        var sdr = cmd.ExecuteReader();
                        using (sdr)
                        {
                            while (sdr.Read())
                            {
                                var config = new Config();
                                config.Id = Convert.ToInt32(sdr["Id"]);
                                config.ConfigSectionId = Convert.ToInt32(sdr["ConfigSectionId"]);
                                config.Name = sdr["Name"].ToString();
                                config.DisplayName = sdr["DisplayName"].ToString();
                                config.Value = sdr["Value"].ToString();
                                // The ControlType column is stored in the ConrtolType property.
                                config.ConrtolType = sdr["ControlType"].ToString();
                                // IsRequired is read as an integer, so the column has to hold a
                                // value that Convert.ToInt32 accepts, such as 0 or 1.
                                config.IsRequired = Convert.ToInt32(sdr["IsRequired"]);
                                config.Bind = sdr["Bind"].ToString();
                                config.OrderBy = Convert.ToInt32(sdr["OrderBy"]);
                                Configurations.Add(config);
                            }
                        }
                        return Configurations;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    cn.Close();
                }
                catch (Exception e) { }

                ExceptionBusinessLayer exception = new ExceptionBusinessLayer();
                // Failures here are logged under the name GetConfigurations, which a log search
                // has to use.
                exception.AddExceptionLog("Configuration", "GetConfigurations", "DataBase Error", ex.ToString());
                return null;
            }

        }

        /// <summary>
        /// Writes five SMTP settings one after another, each through UpdateConfig with its own
        /// Name. It returns true only if all five match a row. A false result can come after some
        /// settings are already written, because earlier updates are not undone.
        /// </summary>
        public bool AddSmtpConfig(SMTPSettings s)
        {
            if (UpdateConfig(s.EmailAddress, s.EmailAddressName, "@EmailAddress", "@EmailAddressName"))//EmailAddress
            {
                // The password is passed through SecurePassword.Encrypt before being stored, so
                // tblConfig holds the encrypted text and readers have to decrypt it.
                if (UpdateConfig(_securePassword.Encrypt(s.EmailPassword), s.EmailPasswordName, "@EmailPassword", "@EmailPasswordName"))
                {

                    if (UpdateConfig(s.SMTPport, s.SMTPportName, "@SMTPport", "@SMTPportName"))
                    {

                        if (UpdateConfig(s.SMTPserver, s.SMTPserverName, "@SMTPserver", "@SMTPserverName"))
                        {

                            // UseSSL is stored as its string form, so whatever reads it back has
                            // to parse that text.
                            if (UpdateConfig(s.UseSSL.ToString(), s.UseSSLName, "@UseSSL", "@UseSSLName"))
                            {
                                return true;
                            }
                            else
                            { return false; }
                        }
                        else
                        { return false; }
                    }
                    else
                    { return false; }
                }
                else
                { return false; }
            }
            else
            { return false; }


        }

        /// <summary>
        /// Sets the Value of the tblConfig row named by e.Name to e.EmailText. It returns true if
        /// at least one row was updated, false if no row has that Name or the update throws.
        /// </summary>
        public bool AddEmailConfig(NotificationEmail e)
        {

            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                //updating only /notification email in tblConfig
                string cmdText = "UPDATE tblConfig SET Value = @EmailText  WHERE Name = @Name ";
                using (cn)
                {

                    SQLiteCommand cmd = new SQLiteCommand(cmdText, cn);
                    cmd.Parameters.AddWithValue("@EmailText", e.EmailText);
                    // Name is matched exactly, so a Name with no row leaves the table unchanged
                    // and leads to the false branch below.
                    cmd.Parameters.AddWithValue("@Name", e.Name);

                    cn.Open();
                    using (cmd)
                    {
                        int i = cmd.ExecuteNonQuery();

                        // ExecuteNonQuery returns the number of rows changed, so zero means no
                        // setting had the given Name.
                        if (i == 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    cn.Close();
                }
                catch (Exception)
                {

                }

                ExceptionBusinessLayer exception = new ExceptionBusinessLayer();
                exception.AddExceptionLog("Configuration", "AddNotificationEmail", "DataBase Error", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Works like AddEmailConfig but takes its value and row name from the expiry fields
        /// ExpireEmailValue and ExpireEmailName.
        /// </summary>
        public bool AddExpiryEmailConfig(NotificationEmail e)
        {

            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                string cmdText = "UPDATE tblConfig SET Value = @EmailText  WHERE Name = @Name ";
                using (cn)
                {

                    SQLiteCommand cmd = new SQLiteCommand(cmdText, cn);
                    cmd.Parameters.AddWithValue("@EmailText", e.ExpireEmailValue);
                    cmd.Parameters.AddWithValue("@Name", e.ExpireEmailName);

                    cn.Open();
                    using (cmd)
                    {
                        int i = cmd.ExecuteNonQuery();

                        if (i == 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    cn.Close();
                }
                catch (Exception)
                {

                }

                ExceptionBusinessLayer exception = new ExceptionBusinessLayer();
                // Failures are logged under the same method name as AddEmailConfig, so the log
                // does not tell the two apart.
                exception.AddExceptionLog("Configuration", "AddNotificationEmail", "DataBase Error", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes five Google credential settings in order through UpdateConfig, stopping at the
        /// first Name that matches no row or errors; settings written before that point stay
        /// written.
        /// </summary>
        public bool AddGoogleConfig(GoogleCredentials g)
        {
            if (UpdateConfig(g.GoogleClientId, g.GoogleClientIdName, "@GoogleClientId", "@GoogleClientIdName"))
            {
                if (UpdateConfig(g.GoogleClientSecret, g.GoogleClientSecretName, "@GoogleClientSecret", "@GoogleClientSecretName"))
                {

                    if (UpdateConfig(g.BaseUri, g.BaseUriName, "@BaseUri", "@BaseUriName"))
                    {

                        if (UpdateConfig(g.RedirectUri, g.RedirectUriName, "@RedirectUri", "@RedirectUriName"))
                        {

                            // Here the row name comes from AppName while the value comes from
                            // ApplicationName.
                            if(UpdateConfig(g.ApplicationName, g.AppName, "@ApplicationName", "@AppName")) {
                                return true;
                            }
                            
                            else
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    { return false; }
                }
                else
                { return false; }
            }
            else
            { return false; }


        }

        /// <summary>
        /// Reuses the placeholder names from AddGoogleConfig. That is harmless because each
        /// UpdateConfig call builds its own command, and the calendar values go to the rows named
        /// by the Calendar*Name properties.
        /// </summary>
        public bool AddGoogleCalendarConfig(GoogleCredentials g)
        {
            if (UpdateConfig(g.GoogleCalendarClientId, g.GoogleCalendarClientIdName, "@GoogleClientId", "@GoogleClientIdName"))
            {
                if (UpdateConfig(g.GoogleCalendarClientSecret, g.GoogleCalendarClientSecretName, "@GoogleClientSecret", "@GoogleClientSecretName"))
                {
                    
                        if (UpdateConfig(g.GoogleCalendarRedirectUri, g.GoogleCalendarRedirectUriName, "@RedirectUri", "@RedirectUriName"))
                        {
                        return true;
                        }
                        else
                        {
                            return false;
                        }
                }
                else
                { return false; }
            }
            else
            { return false; }


        }

        /// <summary>
        /// Same three-step chain as AddGoogleCalendarConfig, but for the rows named by the
        /// GoogleTask*Name properties.
        /// </summary>
        public bool AddGoogleTaskConfig(GoogleCredentials g)
        {
            if (UpdateConfig(g.GoogleTaskClientId, g.GoogleTaskClientIdName, "@GoogleClientId", "@GoogleClientIdName"))
            {
                if (UpdateConfig(g.GoogleTaskClientSecret, g.GoogleTaskClientSecretName, "@GoogleClientSecret", "@GoogleClientSecretName"))
                {
                    
                        if (UpdateConfig(g.GoogleTaskRedirectUri, g.GoogleTaskRedirectUriName, "@RedirectUri", "@RedirectUriName"))
                        {
                          return true; }
                        else
                        {
                        return false;
                        }
                      
                }
                else
                { return false; }
            }
            else
            { return false; }


        }


        /// <summary>
        /// Updates the Value of the tblConfig row whose Name equals name. valueParameter and
        /// nameParameter must be placeholder names, with the leading @, because they are written
        /// into the SQL text and also used to bind the two values. It returns true when at least
        /// one row changed, and false when no row matched or an error was logged.
        /// </summary>
        public bool UpdateConfig(string value,string name,string valueParameter,string nameParameter)
        {
          

            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                // Example: with valueParameter "@SMTPport" and nameParameter "@SMTPportName" the
                // text becomes "UPDATE tblConfig SET Value = @SMTPport WHERE Name =
                // @SMTPportName", and those two placeholders are then bound to value and name.
                string cmdText = "UPDATE tblConfig SET Value = "+valueParameter+" WHERE Name = "+nameParameter;
                using (cn)
                {

                    SQLiteCommand cmd = new SQLiteCommand(cmdText, cn);
                    // The parameter names here must match the placeholders spliced into cmdText
                    // above, or the command fails and is logged.
                    cmd.Parameters.AddWithValue(valueParameter, value);
                    cmd.Parameters.AddWithValue(nameParameter, name);

                    cn.Open();
                    using (cmd)
                    {
                        // The row count decides the result: 0 means no row had that Name; 1 or
                        // more counts as success.
                        int i = cmd.ExecuteNonQuery();

                        if (i == 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    cn.Close();
                }
                catch (Exception)
                {

                }

                ExceptionBusinessLayer exception = new ExceptionBusinessLayer();
                exception.AddExceptionLog("Configuration", "UpdateConfigurations", "DataBase Error", ex.ToString());
                // Any exception ends as false, so callers such as AddSmtpConfig cannot tell a
                // missing Name from a database error.
                return false;
            }


        }

        /// <summary>
        /// Sets ConfigState and ServiceOAuth on the tblServices row with gs.ServiceId. It returns
        /// true if a row changed, and false if no row has that id or an error was logged.
        /// </summary>
        public bool UpdateGoogleService(GoogleServices gs)
        {
            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                // Both columns are written together in one statement, so they cannot be left half
                // updated by this method.
                string cmdText = "UPDATE tblServices SET ConfigState = @ConfigState, ServiceOAuth = @ServiceOAuth WHERE ServiceId = @ServiceId";
                using (cn)
                {
                    SQLiteCommand cmd = new SQLiteCommand(cmdText, cn);
                    cmd.Parameters.AddWithValue("@ConfigState", gs.ConfigState);
                    cmd.Parameters.AddWithValue("@ServiceOAuth", gs.ServiceOAuth);
                    cmd.Parameters.AddWithValue("@ServiceId", gs.ServiceId);

                    cn.Open();
                    using (cmd)
                    {
                        int i = cmd.ExecuteNonQuery();

                        if (i == 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    cn.Close();
                }
                catch (Exception)
                {

                }

                ExceptionBusinessLayer exception = new ExceptionBusinessLayer();
                // Logged under UpdateConfigurations, the same name UpdateConfig uses.
                exception.AddExceptionLog("Configuration", "UpdateConfigurations", "DataBase Error", ex.ToString());
                return false;
            }
        }

        #endregion
    }
}

/*
 * Looks up a single controller and action pair in tblControllerActions and maps the row to a
 * ControllerAction. The two possible outcomes must be told apart by the caller. No matching row
 * gives null. A database error is logged and gives a new, empty ControllerAction instead.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using System;
using System.Data.SQLite;

namespace Migrator3.DataAccessLayer
{
    public class DALControllerActions : DALBase
    {
        /// <summary>
        /// Only ActionName and ControllerName of the argument are used as the lookup key; the
        /// returned object is a new instance, not the argument.
        /// </summary>
        public ControllerAction ControllerAction_Get(ControllerAction controllerAction)
        {

            SQLiteConnection cn = new SQLiteConnection(_connectionString);

            try
            {
                using (cn)
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblControllerActions WHERE ActionName=@ActionName AND ControllerName=@ControllerName", cn);

                    cmd.Parameters.AddWithValue("@ActionName", controllerAction.ActionName);
                    cmd.Parameters.AddWithValue("@ControllerName", controllerAction.ControllerName);
                    cn.Open();

                    using (cmd)
                    {
                        var sdr = cmd.ExecuteReader();

                        using (sdr)
                        {


                            // Only the first matching row is read; any further rows with the same
                            // pair are ignored.
                            if (sdr.Read())
                            {

                                var ControllerAction = new ControllerAction();
                                ControllerAction.ActionId = Convert.ToInt32(sdr["ActionId"]);
                                ControllerAction.ActionName = sdr["ActionName"].ToString();
                                // The column name ActionDiscription is read as spelled and stored
                                // in ActionDescription.
                                ControllerAction.ActionDescription = sdr["ActionDiscription"].ToString();
                                ControllerAction.ControllerName = sdr["ControllerName"].ToString();
                                // The connection is closed explicitly before returning, and the
                                // enclosing using disposes it again afterwards.
                                cn.Close();
                                return ControllerAction;
                            }
                            else return null;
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
                // The log entry carries the action name, so that is the only lookup detail
                // recorded on failure.
                exception.AddExceptionLog("DALControllerActions", "ControllerAction_Get", "Action Name" + controllerAction.ActionName, ex.ToString());
                // On error an empty object is returned, not null, so its ActionId stays at its
                // default.
                var response = new ControllerAction();
                return response;
            }
        }

    }
}

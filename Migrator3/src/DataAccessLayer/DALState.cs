/*
 * Reads one row of tblStates into a State model, either by numeric id or from a State whose id or
 * name is set. Each call opens its own SQLite connection from the inherited _connectionString and
 * disposes the connection, command and reader through nested using blocks. No exceptions are
 * caught here, so database errors reach the caller.
 */
using System;
using Migrator3.Models;
using System.Data.SQLite;

namespace Migrator3.DataAccessLayer
{
    public class DALState : DALBase
    {
        #region Public Methods
        /// <summary>
        /// Looks a state up by StateId; the caller must pass an id that exists, because only the
        /// first row read is mapped.
        /// </summary>
        public State GetState(int stateid)
        {

            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            using (conn)
            {
                SQLiteCommand comm = new SQLiteCommand("SELECT * FROM tblStates WHERE StateId = @StateId", conn);
                comm.Parameters.AddWithValue("@StateId", stateid);
                comm.Parameters.AddWithValue("@StateName", DBNull.Value);
                conn.Open();
                using (comm)
                {
                    SQLiteDataReader reader = comm.ExecuteReader();
                    using (reader)
                    {
                        reader.Read();

                        State state = new State();
                        // Columns are read by name, so all four must exist in tblStates; NULL text
                        // columns become empty strings, since DBNull.ToString() yields "".
                        state.StateId = Convert.ToInt32(reader["StateId"]);
                        state.StateName = reader["StateName"].ToString();
                        state.StateDescription = reader["StateDescription"].ToString();
                        state.StateType = reader["StateType"].ToString();
                        return state;
                    }
                }
            }
        }

        /// <summary>
        /// A nonzero StateId wins over the name: {StateId=3, StateName="Open"} is looked up by id
        /// 3, while {StateId=0, StateName="Open"} is looked up by name.
        /// </summary>
        public State GetState(State s)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            string sqlCommand = "";


            string stateName = s.StateName ?? "";

            if (s.StateId != 0)
            { sqlCommand = "SELECT * FROM tblStates WHERE StateId = @StateId"; }
            else if (stateName != "")
            { sqlCommand = "SELECT * FROM tblStates WHERE StateName = @StateName"; }

            using (conn)
            {               
                SQLiteCommand comm = new SQLiteCommand(sqlCommand, conn);
                // Both parameters are bound on every call, with NULL for an unset value, so one
                // binding block serves either query text.
                comm.Parameters.AddWithValue("@StateId", (s.StateId != 0) ? s.StateId : (object)DBNull.Value);
                comm.Parameters.AddWithValue("@StateName", s.StateName ?? (object)DBNull.Value);
                conn.Open();
                using (comm)
                {
                    SQLiteDataReader reader = comm.ExecuteReader();
                    using (reader)
                    {
                        reader.Read();

                        State state = new State();
                        state.StateId = Convert.ToInt32(reader["StateId"]);
                        state.StateName = reader["StateName"].ToString();
                        state.StateDescription = reader["StateDescription"].ToString();
                        state.StateType = reader["StateType"].ToString();
                        return state;
                    }
                }
            }
        }
        #endregion
    }
}

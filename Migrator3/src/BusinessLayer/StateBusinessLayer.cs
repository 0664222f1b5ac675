/*
 * Resolves migration plan states between name and id through one DALState instance created in the
 * constructor. StateId goes from a name to an id, and GetState goes from an id to the full State.
 */
using Migrator3.DataAccessLayer;
using Migrator3.Models;
using System.Web;

namespace Migrator3.BusinessLayer
{
    public class StateBusinessLayer
    {
        #region [ -- FIELDS AND CONSTRUCTORS-- ]

        /// <summary>
        /// -- fields and constructors --
        /// </summary>
        private readonly DALState _dal;

        public StateBusinessLayer()
        {
            _dal = new DALState();
        }

        #endregion

        #region [ --  GET STATE  -- ]
        /// <summary>
        /// get state of mailbox migration plan
        /// </summary>
        /// <param name="stateName"></param>
        /// <returns></returns>
        public int StateId(string stateName)
        {
            var model = new State { StateName = stateName };
            // The name-only State is used as a query model. If the DAL returns null, reading
            // StateId below throws.
            model = _dal.GetState(model);
            return model.StateId;
        }

        public State GetState(int stateid)
        {
            return _dal.GetState(stateid);
        }
        #endregion
    }
}

using System;

namespace FenvatroUtility.DataBases
{
    /// <summary>
    /// Base of an access that keeps one database connection open for its whole lifetime and
    /// settles its transactions through Commit and RollBack.
    /// </summary>
    public abstract class ContinuousDataBaseAccessBase
    {
        protected string DataBaseConnectionString { get; set; }
        /// <summary>
        /// True while no transaction is pending; Commit and RollBack act only while it is false.
        /// </summary>
        public bool TransactionCommitted { get; protected set; }
        /// <summary>
        /// The exception of the last failed connection attempt of any access. It is static because
        /// a constructor that fails hands no instance back to read it from.
        /// </summary>
        public static Exception ConnectionFailReason { get; private set; }

        protected void SetConnectionFailReason(Exception FailReason)
        {
            ConnectionFailReason = FailReason;
        }

        #region "Commit,RollBack"
        public abstract void Commit();
        public abstract void RollBack();
        #endregion
    }
}

using System;
using DLib.v2;
using System.Security.Permissions;

namespace DLib
{
	public class ServerInt : MarshalByRefObject
	{
        /// <summary>
        /// A zero initial lease time makes the remoting lease never expire, so clients keep this
        /// object for as long as they hold it.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override Object InitializeLifetimeService()
        {
            System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }

        /// <summary>
        /// Each instance adds one reference to DBMgr. The finalizer releases it.
        /// </summary>
        private ServerInt() 
		{
            DBMgr.AddRef();
        }

        ~ServerInt()
        {
            // When the last reference is released, the server loop is told to stop.
            if (DBMgr.Release() == 0)
            {
                ServerMgr.KeepRunning = false;
            }
        }

        /// <summary>
        /// Gets a main database for the manager, creates one if not exists.
        /// </summary>
        /// <returns> Client database for the server </returns>
        public DBase GetMainDBase()
        {
            return DBMgr.GetMainDatabase();
        }

        /// <summary>
        /// Gets a database for the path/name.
        /// </summary>
        /// <param name="path">Database path.</param>
        /// <param name="name">Database name.</param>
        /// <returns>Database with the path/name.</returns>
        public DBase GetDBase(string path, string name)
        {
            return DBMgr.GetDatabase(path, name);
        }

        /// <summary>
        /// Gets the db base.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The main database.</returns>
        public DBase GetDBase(string name)
        {
            return DBMgr.GetMainDatabase();
        }

        /// <summary>
        /// for debugging, pings the server to see if it's running
        /// </summary>
        public void Ping()
        {
            LANDETROLog.LogInfo("Received ping ...");
        }

        /// <summary>
        /// for debugging, kills ALL databases on the server
        /// </summary>
        public void Stop()
        {
            DBMgr.ShutdownAllDBases();
            ServerMgr.KeepRunning = false;
        }
	}
}

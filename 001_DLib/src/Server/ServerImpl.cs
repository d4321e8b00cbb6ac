using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Configuration;
using System.Threading;
using System.Security.Permissions;

using DLibCommon.Interfaces;
using MiscUtils.Configuration;
using Logger;
using UpdaterLib;
using MiscUtils.FileSystem;
using DLibCommon.Settings;
using DLibCommon;
using DLib.Common;
using System.Runtime.Serialization.Formatters;
using DLibCommon.Meta;
using DLib.Properties;

namespace DLib.Server
{
    internal class ServerImpl : MarshalByRefObject, IServer
    {
        bool m_blockOpen;
        /// <summary>
        /// Obtains a lifetime service object to control the lifetime policy for this instance.
        /// </summary>
        /// <returns></returns>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
                // A zero initial lease time means the lease never expires. The singleton then
                // stays alive for as long as the channel is registered.
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }

        // used to run operations list - as it is not multithread safe
        string m_runOpsLock = Guid.NewGuid().ToString();

        /// <summary>
        /// Each instance holds one reference in DBUtils. The finalizer releases it, so it is held
        /// until the instance is collected.
        /// </summary>
        private ServerImpl()
        {
            v2.DBUtils.AddRef();
        }

        ~ServerImpl()
        {
            v2.DBUtils.Release();
        }

        public void Stop()
        {
            v2.DBUtils.ShutdownAllDBases();
        }

        /// <summary>
        /// Pings the server. CLients are expected to auto - reconnect.
        /// </summary>
        public void Ping()
        {
            LANDETROLog.LogInfo("Received ping ...");
        }


        /// <summary>
        /// Gets the file system.
        /// </summary>
        /// <returns>FileSystem object from which the client will be able to create various types of paths</returns>
        public IFileSystem GetFileSystem()
        {
            return new MiscUtils.FileSystem.FileSystem();
        }

        public string DBaseGetId(string path, string name)
        {
            return DBMeta.GetDatabaseId(path, name);
        }

        public string GetServerVersion()
        {
            try
            {
                // Returns an empty string if the version cannot be read.
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                return version;
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Could not get file version: " + ex.ToString());
                return string.Empty;
            }
        }

        public string GetExecutionPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public List<string> GetInstalledUpdates()
        {
            List<string> updates = new List<string>();
            try
            {
                Operations operations = new Operations();
                // Returns an empty list if reading the history fails.
                updates = operations.GetInstalledUpdatesById(UpdaterLib.Configuration.UpdateHistoryFilePath);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Could not get the list of installed patches: " + ex.ToString());
            }

            return updates;
        }

        public UpdaterState GetDatabaseUpdaterState()
        {
            Operations operations = new Operations();
            UpdaterState state = new UpdaterState();
            try
            {
                // If loading fails, a newly constructed default state is returned.
                state = operations.LoadUpdaterStateConfiguration(UpdaterLib.Configuration.UpdaterStateFilePath, state);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Could not get the databases updater state: " + ex.ToString());
            }

            return state;
        }

        public bool StartUpdater()
        {
            try
            {
                //start the updater in the DLib home folder i.e where the Updater.exe is located
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = UpdaterLib.Configuration.HomeFolder + "\\updater.exe";

                if (File.Exists(info.FileName))
                {
                    LANDETROLog.LogInfo("Starting {0} ", info.FileName);

                    //the current updater uses /IgnoreRunningProcesses after being called from our client lib
                    info.Arguments = ("/IgnoreRunningProcesses");
                    // Returns once the process starts and does not wait for it to finish.
                    Process.Start(info);
                    return true;
                }
                else
                {
                    LANDETROLog.LogInfo("Updater file not found !!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogInfo("Exception invoking updater.exe {0}, {1}", ex.Message, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Gets the database build number.
        /// </summary>
        /// <returns></returns>
        public string GetDatabaseBuildNumber()
        {
            string configFile = String.Empty;
            string version = String.Empty;
            //get the base path of the current executing assambly, not the base path of the current domain which IS the executing assambly ;)
            string basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            //assume the location of the DLib configuration file for the given product is in the same location
            configFile = Path.Combine(basePath, "DLibSvc.exe.config");
            if (File.Exists(configFile))
            {
                try
                {
                    //get an exe configuration that maps to the given .config file
                    ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                    configMap.ExeConfigFilename = configFile;
                    System.Configuration.Configuration eConfig = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None); ;
                    // A missing section or setting throws, and the catch below turns that into an
                    // empty string.
                    ClientSettingsSection section = eConfig.GetSection("applicationSettings/DLibSvc.Properties.Settings") as ClientSettingsSection;

                    //read the version
                    version = section.Settings.Get("BuildNumber").Value.ValueXml.InnerText;
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogError("Failed to obtain build number from {0}. Error message: {1}", configFile, ex.Message);
                    version = String.Empty;
                }
            }
            else
            {
                LANDETROLog.LogError("File {0} does not exist!", configFile);
            }

            //return the version
            return version;
        }

        /// <summary>
        /// Opens the database.
        /// </summary>
        /// <param name="connInfo">The connection info.</param>
        /// <param name="alreadyOpened">Set to <c>true</c> if the database was already opened.</param>
        public IDBase DBaseOpen(DConnectionInfo connInfo, out bool alreadyOpened)
        {
            // Polls every 100 ms with no timeout while RunOps has opening blocked.
            while (m_blockOpen)
            {
                Thread.Sleep(100);
            }

            //get the database instance
            return v2.DBUtils.GetDBase(connInfo, out alreadyOpened);
        }

        /// <summary>
        /// Runs the ops.
        /// </summary>
        /// <param name="ops">The ops.</param>
        /// <param name="blockOpen">if set to <c>true</c> opening databases is blocked while the operations run.</param>
        public void RunOps(List<DBaseOperation> ops, bool blockOpen = true)
        {
            // Only one RunOps call runs at a time per instance. m_blockOpen stays set for the
            // whole list.
            lock (m_runOpsLock)
            {
                m_blockOpen = blockOpen;
                try
                {
                    foreach (var op in ops)
                    {
                        // A failing operation is logged and skipped, and the rest of the list
                        // still runs.
                        try
                        {
                            switch (op.OpType)
                            {
                                case DBaseOperationType.OperationClose:
                                    // Close and Delete read path and name from Parameters[0] and
                                    // [1]. Rename reads three parameters in order.
                                    v2.DBUtils.CloseDBase(new DConnectionInfo() { Path = op.Parameters[0] as string, Name = op.Parameters[1] as string });
                                    break;
                                case DBaseOperationType.OperationDelete:
                                    v2.DBUtils.DeleteDBase(op.Parameters[0] as string, op.Parameters[1] as string);
                                    break;
                                case DBaseOperationType.OperationRename:
                                    v2.DBUtils.RenameDBase(op.Parameters[0] as string, op.Parameters[1] as string, op.Parameters[2] as string);
                                    break;
                                default:
                                    LANDETROLog.LogWarning("Unsuported operation: {0}", op.OpType.ToString());
                                    break;
                            }
                        }
                        catch (Exception exc)
                        {
                            LANDETROLog.LogException(exc);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LANDETROLog.LogException(ex);
                }

                // Opening is unblocked after the list finishes, even when an operation threw.
                m_blockOpen = false;
            }
        }

        // Checks if the given database exists. If it exists, then it can be restarted again. 
        public bool DBaseExists(string path, string name)
        {
            return v2.DBUtils.DBaseExists(path, name);
        }

        public bool DBasePathExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Gets the default path for the databases, which is the .../Databases folder, where the server is started.
        /// </summary>
        /// <returns></returns>
        public string DBaseGetDefaultPath()
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            path = Path.Combine(path, "Databases");

            // Ensure that path exists
            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// Determines whether [is database encrypted] [the specified path].
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="name">The name.</param>
        /// <returns>
        ///   <c>true</c> if [is database encrypted] [the specified path]; otherwise, <c>false</c>.
        /// </returns>
        public bool DBaseIsEncrypted(string path, string name)
        {
            return v2.DBUtils.DBaseIsEncrypted(path, name);
        }

        /// <summary>
        /// Determines whether [is database password ok] [the specified path].
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="name">The name.</param>
        /// <param name="password">The password.</param>
        /// <returns>
        ///   <c>true</c> if [is database password ok] [the specified path]; otherwise, <c>false</c>.
        /// </returns>
        public bool DBaseIsPasswordOK(string path, string name, string password)
        {
            return v2.DBUtils.DBaseIsPasswordOK(path, name, password);
        }

        public List<string> EnumDBases(string path)
        {
            return v2.DBUtils.DBaseEnum(path);
        }
    }
}

/*
 * Manages one local server process that is reached over .NET Remoting on a fixed TCP port. In a
 * client, GetServerInterface reuses the cached proxy while Ping succeeds. Otherwise it starts the
 * server executable if none is running, registers a client channel and gets a proxy to the
 * well-known ServerInt object. In the server process, StartListening opens the fixed port and
 * publishes ServerInt as a singleton. IsServerRunning decides by process name and by probing the
 * port, under the shared mutex.
 */
using selmcrmi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;

namespace DLib
{
    public static class ServerMgr
    {

        private const string DLIB_SERVER_MUTEX = @"Global\DLIB_SERVER_{6E3D3093-FD35-4053-B541-C2D76BBC9408}";
        private const string SERVER_NAME = "DLibServer";
        private const string SERVER_EXE_NAME = "DLibServer.exe";
        private const string SERVER_URI = "DLibServer";
        /// <summary>
        /// The one port that StartListening listens on, that IsPortOpen probes and that the proxy
        /// URL in GetServerInterface targets.
        /// </summary>
        private const int SERVER_PORT = 12345;

        private static SafeMutex m_serverMutex;
        private static ServerInt m_serverInterface;

        static ServerMgr()
        {
            m_serverInterface = null;
            m_serverMutex = new SafeMutex(DLIB_SERVER_MUTEX);
        }

        public static bool IsServerRunning()
        {
            // WaitOne comes before the try and Release after the catch. Every exception inside is
            // caught, so the mutex is released on both paths.
            ServerMutex.WaitOne();
            bool running;
            try
            {
                running = false;
                // GetProcessesByName takes the name without the .exe extension.
                Process[] procList = System.Diagnostics.Process.GetProcessesByName(SERVER_NAME);
                foreach (Process proc in procList)
                {
                    // The current process is skipped so that the server calling this does not
                    // count itself.
                    if (proc.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                    {
                        running = true;
                        break;
                    }
                }
                // Under Mono other processes see the server as "mono": a listener on its port
                // tells that it runs.
                running = running || IsPortOpen();
            }
            catch (Exception x)
            {
                LANDETROLog.LogException(x);
                // Any failure while checking counts as not running, so StartServer will then try
                // to launch the server.
                running = false;
            }

            ServerMutex.Release();
            return running;
        }

        public static void StartServer()
        {
            if (!IsServerRunning())
            {
                // The executable is looked up in Config.HomeFolder, not in the working directory.
                ProcessStartInfo pInfo = new ProcessStartInfo(System.IO.Path.Combine(Config.HomeFolder, SERVER_EXE_NAME));
                pInfo.UseShellExecute = false;
                pInfo.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(pInfo);
                // wait (10 s at most) until the new server accepts connections
                for (int i = 0; i < 100 && !IsPortOpen(); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A completed TCP connect to localhost on the port means something is listening there. The
        /// using block closes the connection at once. Only SocketException is caught here.
        /// </summary>
        private static bool IsPortOpen()
        {
            try
            {
                using (TcpClient client = new TcpClient("localhost", SERVER_PORT))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void StartListening()
        {
            LANDETROLog.LogInfo("Registering channel");
            BinaryClientFormatterSinkProvider clientProvider = null;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // Low limits remoting deserialization to the basic set of types.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;
            IDictionary props = new Hashtable();
            props["port"] = SERVER_PORT;
            props["typeFilterLevel"] = TypeFilterLevel.Low;
            // Remoting rejects a second channel with an already registered name. A fresh GUID lets
            // GetServerInterface register a new channel on each reconnect in the same process.
            props["name"] = Guid.NewGuid().ToString();
            props["includeVersions"] = false;
            props["strictBinding"] = false;
            props["secure"] = false;
            props["authorizedGroup"] = "Everyone";
            // Accepts connections from the local machine only.
            props["rejectRemoteRequests"] = true;
            
            TcpChannel channel = new TcpChannel(props, clientProvider, serverProvider);
            
            ChannelServices.RegisterChannel(channel, false);

            LANDETROLog.LogInfo("Registering service");
            // Singleton mode means one ServerInt instance serves every client call.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServerInt), SERVER_URI, WellKnownObjectMode.Singleton);

            // This file sets KeepRunning to true only here and never to false.
            KeepRunning = true;
        }

        public static bool KeepRunning
        {
            get;
            set;
        }

        public static ServerInt GetServerInterface()
        {
            if (null != m_serverInterface)
            {
                try
                {
                    // Ping is a round trip to the server. If it throws, the code falls through and
                    // builds a new connection.
                    m_serverInterface.Ping();
                    return m_serverInterface;
                }
                catch (Exception x)
                {
                    LANDETROLog.LogExceptionEx("Ping to server failed, reconnecting: ", x);
                }
            }

            LANDETROLog.LogInfo("Connecting to server");
            StartServer();
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;
            IDictionary props = new Hashtable();
            // Port 0 lets the system choose a free port, so this channel never clashes with the
            // server's fixed port.
            props["port"] = 0;
            props["typeFilterLevel"] = TypeFilterLevel.Low;
            props["name"] = Guid.NewGuid().ToString();
            props["includeVersions"] = false;
            props["strictBinding"] = false;
            props["secure"] = false;
            props["authorizedGroup"] = "Everyone";
            props["rejectRemoteRequests"] = true;
            TcpChannel channel = new TcpChannel(props, clientProvider, serverProvider);
            ChannelServices.RegisterChannel(channel, false);
            // GetObject only builds a proxy. The first call through it is what reaches the server.
            m_serverInterface = (ServerInt)Activator.GetObject(typeof(ServerInt), "tcp://localhost:" + SERVER_PORT + "/" + SERVER_URI);
            return m_serverInterface;
        }

        /// <summary>
        /// IsServerRunning reads the mutex through this property, so a replacement set here is used
        /// from then on.
        /// </summary>
        public static SafeMutex ServerMutex
        {
            get { return m_serverMutex; }
            set { m_serverMutex = value; }
        }
    }
}

/*
 * Exposes ServerImpl to remoting clients on this machine over a TCP channel on the configured
 * port, with the binary formatter limited to low type filtering. StartListening registers the
 * channel before the well-known type under the configured URI, and both registrations apply to the
 * whole process. Because the mode is Singleton and ServerImpl sets its initial lease time to zero,
 * one instance serves all calls and lease expiry does not release it.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

using DLibCommon.Interfaces;
using Logger;
using DLibCommon.Settings;

namespace DLib.Server
{
    public static class ServerMgr
    {
        /// <summary>
        /// Read from SettingsMgr once, when the class is first used, so changing the settings later
        /// does not reach a listener already started.
        /// </summary>
        private static string SERVER_URI = SettingsMgr.Settings.Uri;
        private static int SERVER_PORT = (int)(SettingsMgr.Settings.Port);
        private static string SERVER_HOST = SettingsMgr.Settings.Hostname;

        public static void StartListening()
        {
            LANDETROLog.LogInfo("Registering channel");
            BinaryClientFormatterSinkProvider clientProvider = null;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // Only the types of plain remoting calls are deserialized from clients
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

            IDictionary props = new Hashtable();
            props["port"] = SERVER_PORT;
            props["typeFilterLevel"] = TypeFilterLevel.Low;
            props["name"] = Guid.NewGuid().ToString(); // must give random name for the channel
            props["includeVersions"] = false;  // don't verify versions
            props["strictBinding"] = false;    // don't verify protocol
            props["secure"] = false;           // don't use encryption
            props["authorizedGroup"] = "Everyone";
            props["rejectRemoteRequests"] = true; // this machine's clients only

            // Off sends full exception details back to every client, local ones included.
            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;

            TcpChannel channel = new TcpChannel(props, clientProvider, serverProvider);
            ChannelServices.RegisterChannel(channel, false);
            LANDETROLog.LogInfo("Registering service");
            // Singleton mode routes every client call to one shared ServerImpl, so its state, such
            // as the flag that holds back database opening, is shared by all clients.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServerImpl), SERVER_URI, WellKnownObjectMode.Singleton);
        }
    }
}

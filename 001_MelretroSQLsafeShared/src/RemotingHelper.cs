using System;
using System.Net.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Services;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Provides helper methods for using remoting.
    /// </summary>
    public static class RemotingHelper
    {
        private static readonly Sync<string> everyoneGroupname = new Sync<string>();
        /// <summary>
        /// Localized name of the Everyone (World SID) group, which the IPC channel's
        /// authorizedGroup property takes as an account name rather than a SID. It is computed once
        /// and then cached under the lock. An empty cached value counts as not yet computed.
        /// </summary>
        public static string EveryoneGroupName
        {
            get
            {
                lock (everyoneGroupname.SyncRoot)
                {
                    if (string.IsNullOrEmpty(everyoneGroupname.Value))
                    {
                        // Translating the SID gives the group name in the system's language, so
                        // this also works on non-English Windows. "Everyone" is used only when the
                        // translation yields no NTAccount.
                        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        var account = sid.Translate(typeof(NTAccount)) as NTAccount;
                        everyoneGroupname.Value = account != null ? account.Value : "Everyone";
                    }
                    return everyoneGroupname.Value;
                }
            }
        }
        /// <summary>
        /// Turns off remoting handling of errors.  Should be called prior to any remoting calls.
        /// </summary>
        /// <remarks>
        /// Required to allow remoting to return actual exceptions to caller.
        /// </remarks>
        public static void TurnOffCustomErrors()
        {
            //setting the error mode to off
            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
        }
        /// <summary>
        /// Registers a named client chanel.
        /// </summary>
        /// <param name="name">The name of the client chanel.</param>
        /// <remarks>
        /// This method will look for an existing clientchannel with the given name, and if not found will
        /// create and register one that handles all outgoing traffic.
        /// </remarks>
        public static void RegisterClientChannel(string name)
        {
            //if the channel is already registered, don't do it again
            if (ChannelServices.GetChannel(name) != null)
            {
                // The composite reports this name as its ChannelName, so a second call finds it
                // and leaves the existing sub-channels as they are.
                Logger.Debug(string.Format("Channel {0} already registered", name));
                return;
            }

            // Routes each outgoing URL to one of three sub-channels by regular expression. Only
            // the composite itself is registered with ChannelServices, so the sub-channel names
            // below never collide with it.
            RemotingCompositeChannel channel = new RemotingCompositeChannel(name, UriComparisonMode.WildcardMatch);

            // Setup a secured IPC channel for handling all IPC traffic
            var channelProps = new Hashtable();
            // use the process id to prevent stale remoting connections when program is being upgraded
            var ipcName = string.Format("{0}+Ipc{1}", name, Process.GetCurrentProcess().Id);
            // The process id makes the IPC port name unique per client process, e.g.
            // "Client+Ipc4120" for name "Client" and process 4120.
            channelProps["name"] = ipcName;
            channelProps["portName"] = ipcName;
            channelProps["exclusiveAddressUse"] = false;
            // Any account may use the IPC channel. Calls are encrypted and signed, and the server
            // may impersonate the calling user.
            channelProps["authorizedGroup"] = RemotingHelper.EveryoneGroupName;
            channelProps["secure"] = true;
            channelProps["protectionLevel"] = ProtectionLevel.EncryptAndSign;
            channelProps["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;
            IpcClientChannel ipcClientChannel = new IpcClientChannel(channelProps,
                new BinaryClientFormatterSinkProvider() );
            //register the ipc channel
            channel.Add(@"^ipc:\/\/.*$", ipcClientChannel);


            // create a channel for open connections because rejoin domain breaks IPC channels
            channelProps = new Hashtable();
            // This channel has no secure property, so traffic to URLs ending in "+Open" is neither
            // encrypted nor authenticated by the channel.
            channelProps["name"] = name + "_unsecure";

            TcpClientChannel openTcpChannel = new TcpClientChannel(channelProps, new BinaryClientFormatterSinkProvider());
            // Matches only URIs ending in "+Open", which GetRemotingObject appends when it picks
            // the open port.
            channel.Add(@"^tcp:\/\/.*\+Open$", openTcpChannel);


            // TCP Protocol - using .NET secure channel (secure)
            channelProps = new Hashtable();
            // This is the same name as the composite. It is never registered on its own, so
            // ChannelServices sees only one channel with this name.
            channelProps["name"] = name;
            channelProps["secure"] = true;
            channelProps["protectionLevel"] = ProtectionLevel.EncryptAndSign;
            channelProps["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;
            TcpClientChannel tcpChannel = new TcpClientChannel(channelProps, new BinaryClientFormatterSinkProvider());
            //register the tcp channel
            channel.Add(@"^tcp:\/\/.*(?<!\+Open)$", tcpChannel);

            // Security is set per sub-channel through their properties, not on the composite,
            // because the open sub-channel must stay unsecured.
            ChannelServices.RegisterChannel(channel, false);
        }
        /// <summary>
        /// Unregisters a named channel, if found.
        /// </summary>
        /// <param name="channelName">The name of the client chanel.</param>
        public static void UnregisterClientChannel(string channelName )
        {
            // Removing the composite also removes its three sub-channels, since they were never
            // registered on their own.
            IChannel channel = ChannelServices.GetChannel(channelName);
            if (channel != null) ChannelServices.UnregisterChannel(channel);
        }


        /// <summary>
        /// Creates a proxy for the remote object with the given IPC name, hostname, and wellKnownName.
        /// </summary>
        /// <typeparam name="T">The object type to return.  Must be a MarshalByRefObject</typeparam>
        /// <param name="ipcname">The client's IPC name, used to connect locally.</param>
        /// <param name="hostname">The name of the host to connect to.  To force a network only connection,
        /// the hostname can be the IP address.</param>
        /// <param name="port">The port to connect to on the remote host.</param>
        /// <param name="wellKnownName">The application's remoting name, used to connect remotely.</param>
        /// <returns>An instance of the remote object.  If the connection could not be established, null is
        /// returned when nullOnFailure is set, otherwise the unconnected proxy.</returns>
        /// <exception cref="ArgumentNullException">hostname is null. </exception>
        public static T GetRemotingObject<T>(string ipcname, string hostname, int port, string wellKnownName, bool nullOnFailure) where T : class
        {
            // Same as the full overload with forceTcp false, so IPC is tried first for a local
            // host that has an IPC name.
            return GetRemotingObject<T>(ipcname, hostname, port, wellKnownName, nullOnFailure, false);
        }
        /// <summary>
        /// Builds a proxy and makes one remote call to prove the connection. IPC is used only for a
        /// local host with a non-empty ipcname and without forceTcp. A local host on TCP uses port
        /// unchanged over the secure channel. A remote host uses port when its admin$ share is
        /// reachable. Otherwise it uses port + 1 with "+Open", which the composite channel sends
        /// over the unsecured TCP channel. A comma-separated hostname uses only its first entry for
        /// the URI and the share probe. The whole string is used for the local test, the socket
        /// cache and the log.
        /// </summary>
        public static T GetRemotingObject<T>(string ipcname, string hostname, int port, string wellKnownName, bool nullOnFailure, bool forceTcp) where T : class
        {
            ArgumentHelper.AssertNotNullOrEmpty(hostname, "hostname");

            //Use the localhost if passed in local host name is "."
            if (hostname == ".")
                hostname = "localhost";

            //use tcp if ipc name is empty, or is remote
            bool useTcp = forceTcp ||
                          string.IsNullOrEmpty(ipcname) ||
                          (!hostname.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase) &&
                           !hostname.Equals("localhost", StringComparison.CurrentCultureIgnoreCase));

            bool isLocalHost = hostname.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase) ||
                               hostname.Equals("localhost", StringComparison.CurrentCultureIgnoreCase);

            // The admin$ probe only decides the remote port. A reachable share means the secure
            // port; anything else, including an exception, means the open one.
            bool useSecurePort = true;
            if (!isLocalHost)
            {
                try
                {
                    if (hostname.Contains(","))
                    {
                        if (Directory.Exists(string.Format("\\\\{0}\\admin$", hostname.Split(',')[0])))
                            useSecurePort = false;
                    }
                    else if (Directory.Exists(string.Format("\\\\{0}\\admin$", hostname)))
                        useSecurePort = false;
                }
                catch (Exception e)
                {
                    Logger.DebugFormat(string.Format("####newsecure##### {0}", e.Message));
                    // Keep securePort as true
                }
            }

            bool useSecurePortFallback = true;
            bool clearSocketCache = false;
            // Holds the first proxy created. It is returned unconnected when every attempt fails
            // and nullOnFailure is false.
            T defaultReturnValue = default(T);
            T target;
            string errMsg;
            // Fixed before the loop so that repeated URI builds always give port + 1, never port +
            // 2.
            int openPort = port + 1;

            for (; ; )
            {
                string remoteUri = string.Empty;
                if (hostname.Contains(","))
                {
                    var hostNames = hostname.Split(',');
                    // The assignment port = openPort inside this expression changes port itself.
                    // After a remote open-channel URI is built, the socket cache clearing and the
                    // log messages therefore use port + 1.
                    remoteUri = useTcp ? isLocalHost ?
                                         string.Format(@"tcp://{0}:{1}/{2}", hostNames[0], port, wellKnownName)
                                         : useSecurePort ?
                                            string.Format(@"tcp://{0}:{1}/{2}{3}", hostNames[0], port = openPort, wellKnownName, "+Open")
                                            : string.Format(@"tcp://{0}:{1}/{2}", hostNames[0], port, wellKnownName)
                                                            : string.Format(@"ipc://{0}/{1}", ipcname, wellKnownName);
                }
                else
                {
                    remoteUri = useTcp ? isLocalHost ?
                                         string.Format(@"tcp://{0}:{1}/{2}", hostname, port, wellKnownName)
                                         : useSecurePort ?
                                            string.Format(@"tcp://{0}:{1}/{2}{3}", hostname, port = openPort, wellKnownName, "+Open")
                                            : string.Format(@"tcp://{0}:{1}/{2}", hostname, port, wellKnownName)
                                                              : string.Format(@"ipc://{0}/{1}", ipcname, wellKnownName);

                }
                Logger.DebugFormat(string.Format("####newsecure##### {0}", remoteUri));

                //get a proxy for the remote object
                target = (T)Activator.GetObject(typeof(T), remoteUri);
                errMsg = string.Empty;


                // Track this return target as the default place holder, so in cae there is no other activation occurs
                // we need to return some valid default place holder, this also makes it consistent with prior version of 
                // this method, where in similar situation, it would return remote object as not-null (not established)
                if (defaultReturnValue == null)
                    defaultReturnValue = target;

                // Activator.GetObject does not contact the server. ToString forces the first
                // remote call, so connection and authentication errors surface here.
                try
                {
                    //try to establish remote connection with the proxy
                    target.ToString();
                }
                catch (System.Security.Authentication.InvalidCredentialException ice)
                {
                    // on admin$ share authentication (internet protocol), retry with secure port 
                    if (!useTcp && port > 0)
                    {
                        // This switch happens at most once, because useTcp is never set back to
                        // false. With port 0 there is no TCP retry at all.
                        useTcp = true;
                        continue;
                    }
                    // otherwise, retry with fallback security port setting, but only if on tcp protocol
                    else if (!useSecurePortFallback)
                    {
                        useSecurePortFallback = true;
                        port += 1;
                        continue;
                    }

                    errMsg = ice.Message;
                    target = null;
                }
                catch (Exception ex)
                {
                    if (!useTcp && port > 0)
                    {
                        // Any other failure over IPC also switches once to TCP, provided a port
                        // was given.
                        useTcp = true;
                        continue;
                    }

                    if (ex is System.Net.Sockets.SocketException)
                    {
                        // check for bad socket in client cache

                        switch (((System.Net.Sockets.SocketException)ex).ErrorCode)
                        {
                            // A timeout or refusal can come from a stale pooled socket in the
                            // remoting client socket cache.
                            case 10060: // WSAETIMEDOUT
                            case 10061: // WSAECONNREFUSED

                                // we need to clear the cache for port we're using, only works for
                                // tcp protocol, as ipc protocol does not utilize socket cache 
                                if (useTcp)
                                {
                                    // The first such failure clears matching cache entries and
                                    // retries only if some were removed. The inner break leaves
                                    // the switch, not the loop, so the call then fails. A later
                                    // failure clears the cache again without retrying.
                                    if (!clearSocketCache)
                                    {
                                        clearSocketCache = true;
                                        if (ClearSocketCache(
                                                target, hostname, port))
                                        {
                                            continue;
                                        }
                                        else
                                            break;
                                    }
                                    // if have already cleared socket cache and failed, or socket cache does not contain
                                    // our entry, two above situations need to clear the cache, next to just get rid of bad
                                    // socket cache entries anyway
                                    ClearSocketCache(target, hostname, port);
                                }
                                break;
                        }
                    }

                    // Reached for every failure that is not retried, including socket errors after
                    // the switch.
                    errMsg = ex.Message;
                    target = null;
                }
                // Success and every unrecovered failure both leave the loop here; only the
                // continue statements above retry.
                break;
            }

            // Port 0 in the log means IPC. The format "{1:\\:#;#;#}" prints ":5001" for port 5001
            // and nothing for zero.
            int portToUse = useTcp ? port : 0;
            if (target == null)
            {
                Logger.DebugFormat("Could not connect to {0}{1:\\:#;#;#}.  {2}", hostname, portToUse, errMsg);
            }
            else
            {
                Logger.DebugFormat("Connected to {0}{1:\\:#;#;#} using {2} channel.", hostname, portToUse,
                                   useTcp ? useSecurePortFallback ? "TCP (non-trusted)" : "TCP (trusted)" : "IPC (trusted)");
            }
            // With nullOnFailure false the caller always gets a proxy, possibly unconnected, and
            // its first remote call may throw.
            if (target != null || nullOnFailure)
                return target;
            else
                return defaultReturnValue;
        }
        
        /// <summary>
        /// Cluster variant. isCluster stops a remote hostname alone from forcing TCP, but any
        /// non-zero port forces TCP below. IPC is therefore tried only when port is 0, and a
        /// failing IPC call then gets no TCP retry, because the retry requires port &gt; 0.
        /// </summary>
        public static T GetRemotingObject<T>(string ipcname, string hostname, int port, string wellKnownName, bool nullOnFailure, bool forceTcp, bool isCluster) where T : class
        {
            ArgumentHelper.AssertNotNullOrEmpty(hostname, "hostname");

            //Use the localhost if passed in local host name is "."
            if (hostname == ".")
                hostname = "localhost";

            //use tcp if ipc name is empty, or is remote
            bool useTcp = forceTcp ||
                          string.IsNullOrEmpty(ipcname) ||
                          (!isCluster && !hostname.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase) &&
                           !hostname.Equals("localhost", StringComparison.CurrentCultureIgnoreCase));

            bool isLocalHost = hostname.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase) ||
                               hostname.Equals("localhost", StringComparison.CurrentCultureIgnoreCase);

            bool useSecurePort = true;
            if (!isLocalHost)
            {
                try
                {
                    if (hostname.Contains(","))
                    {
                        if (Directory.Exists(string.Format("\\\\{0}\\admin$", hostname.Split(',')[0])))
                            useSecurePort = false;
                    }
                    else if (Directory.Exists(string.Format("\\\\{0}\\admin$", hostname)))
                        useSecurePort = false;
                }
                catch (Exception e)
                {
                    Logger.DebugFormat(string.Format("####newsecure##### {0}", e.Message));
                    // Keep securePort as true
                }
            }

            bool useSecurePortFallback = true;
            bool clearSocketCache = false;
            T defaultReturnValue = default(T);
            T target;
            string errMsg;
            int openPort = port + 1;

            // Runs after the admin$ probe and overrides the IPC choice made above. Port 0 keeps
            // the useTcp value computed earlier.
            if(port != 0)
            {
                useTcp = true;
            }

            for (; ; )
            {
                string remoteUri = string.Empty;
                if (hostname.Contains(","))
                {
                    var hostNames = hostname.Split(',');
                    // Same port = openPort side effect as in the overload above.
                    remoteUri = useTcp ? isLocalHost ?
                                         string.Format(@"tcp://{0}:{1}/{2}", hostNames[0], port, wellKnownName)
                                         : useSecurePort ?
                                            string.Format(@"tcp://{0}:{1}/{2}{3}", hostNames[0], port = openPort, wellKnownName, "+Open")
                                            : string.Format(@"tcp://{0}:{1}/{2}", hostNames[0], port, wellKnownName)
                                                            : string.Format(@"ipc://{0}/{1}", ipcname, wellKnownName);
                }
                else
                {
                    remoteUri = useTcp ? isLocalHost ?
                                         string.Format(@"tcp://{0}:{1}/{2}", hostname, port, wellKnownName)
                                         : useSecurePort ?
                                            string.Format(@"tcp://{0}:{1}/{2}{3}", hostname, port = openPort, wellKnownName, "+Open")
                                            : string.Format(@"tcp://{0}:{1}/{2}", hostname, port, wellKnownName)
                                                              : string.Format(@"ipc://{0}/{1}", ipcname, wellKnownName);

                }
                Logger.DebugFormat(string.Format("####newsecure##### {0}", remoteUri));

                //get a proxy for the remote object
                target = (T)Activator.GetObject(typeof(T), remoteUri);
                errMsg = string.Empty;


                // Track this return target as the default place holder, so in cae there is no other activation occurs
                // we need to return some valid default place holder, this also makes it consistent with prior version of 
                // this method, where in similar situation, it would return remote object as not-null (not established)
                if (defaultReturnValue == null)
                    defaultReturnValue = target;

                try
                {
                    //try to establish remote connection with the proxy
                    target.ToString();
                }
                catch (System.Security.Authentication.InvalidCredentialException ice)
                {
                    // on admin$ share authentication (internet protocol), retry with secure port 
                    if (!useTcp && port > 0)
                    {
                        useTcp = true;
                        continue;
                    }
                    // otherwise, retry with fallback security port setting, but only if on tcp protocol
                    else if (!useSecurePortFallback)
                    {
                        useSecurePortFallback = true;
                        port += 1;
                        continue;
                    }

                    errMsg = ice.Message;
                    target = null;
                }
                catch (Exception ex)
                {
                    if (!useTcp && port > 0)
                    {
                        useTcp = true;
                        continue;
                    }

                    if (ex is System.Net.Sockets.SocketException)
                    {
                        // check for bad socket in client cache

                        switch (((System.Net.Sockets.SocketException)ex).ErrorCode)
                        {
                            case 10060: // WSAETIMEDOUT
                            case 10061: // WSAECONNREFUSED

                                // we need to clear the cache for port we're using, only works for
                                // tcp protocol, as ipc protocol does not utilize socket cache 
                                if (useTcp)
                                {
                                    if (!clearSocketCache)
                                    {
                                        clearSocketCache = true;
                                        if (ClearSocketCache(
                                                target, hostname, port))
                                        {
                                            continue;
                                        }
                                        else
                                            break;
                                    }
                                    // if have already cleared socket cache and failed, or socket cache does not contain
                                    // our entry, two above situations need to clear the cache, next to just get rid of bad
                                    // socket cache entries anyway
                                    ClearSocketCache(target, hostname, port);
                                }
                                break;
                        }
                    }

                    errMsg = ex.Message;
                    target = null;
                }
                break;
            }

            int portToUse = useTcp ? port : 0;
            if (target == null)
            {
                Logger.DebugFormat("Could not connect to {0}{1:\\:#;#;#}.  {2}", hostname, portToUse, errMsg);
            }
            else
            {
                Logger.DebugFormat("Connected to {0}{1:\\:#;#;#} using {2} channel.", hostname, portToUse,
                                   useTcp ? useSecurePortFallback ? "TCP (non-trusted)" : "TCP (trusted)" : "IPC (trusted)");
            }
            if (target != null || nullOnFailure)
                return target;
            else
                return defaultReturnValue;
        }

        /// <summary>
        /// Reference to the remoting framework's shared socket-cache table, fetched once by
        /// reflection. An empty table stored after a failed lookup means the lookup is never tried
        /// again, and every later call returns false.
        /// </summary>
        private static readonly Sync<Hashtable> socketCacheConnections = new Sync<Hashtable>();
        private static bool ClearSocketCache(object proxy, string hostname, int port)
        {
            Hashtable connections;
            // This lock guards only the lazy lookup. The table itself is locked separately below
            // while it is scanned and changed.
            lock (socketCacheConnections.SyncRoot)
            {
                if (socketCacheConnections.Value == null)
                {
                    try
                    {
                        socketCacheConnections.Value = GetSocketConnectionHashtable(proxy);
                    }
                    catch (Exception e)
                    {
                        Logger.DebugFormat(
                            "Error encountered while attempting to access the .NET Remoting SocketCache.  Diagnostic information follows:\n{0}",
                            e);
                        socketCacheConnections.Value = new Hashtable();
                        return false;
                    }
                }

                connections = socketCacheConnections.Value;
            }

            lock(connections)
            { 
                if (connections.Count > 0)
                {
                    // Keys are collected first because a Hashtable cannot be changed while its
                    // keys are enumerated.
                    var keysToRemove = new List<object>();
                    // Case-insensitive prefix match on "host:port". For example, "srv:5001"
                    // removes every key starting with that text, including keys beginning
                    // "srv:50010".
                    var urlToMatch = hostname + ":" + port;
                    
                    foreach (var key in connections.Keys)
                    {
                        if (key != null && key.ToString().StartsWith(urlToMatch, StringComparison.CurrentCultureIgnoreCase))
                            keysToRemove.Add(key);
                    }
                    
                    if (keysToRemove.Count > 0)
                    {
                        Logger.DebugFormat(DebugFlag.ServiceLevel2,
                                            "Removing {0} entries from .NET Remoting SocketCache for \"{1}\"",
                                            keysToRemove.Count, urlToMatch);
                        keysToRemove.ForEach(o => connections.Remove(o));
                        // Returns true only when entries were removed; the caller retries the call
                        // only then.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reaches the private socket cache through non-public framework members. The path runs
        /// from the proxy's sink chain to its TcpClientTransportSink, then that sink's
        /// ClientSocketCache, then the static _connections table. Every missing step throws
        /// InvalidOperationException, which ClearSocketCache turns into an empty cached table. A
        /// proxy with no TCP transport sink in its chain, such as an IPC proxy, also throws.
        /// </summary>
        private static Hashtable GetSocketConnectionHashtable(object proxy)
        {
            //get the sink chain
            var sink = (IClientChannelSink) typeof (ChannelServices).InvokeMember("GetChannelSinkForProxy",
                BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.NonPublic, null, null, new[] {proxy});

            //go through each object in cahin and look for the TcpClientTransportSink
            while (sink != null)
            {
                // Compared by full type name because the type is not public.
                if (sink.GetType().FullName.Equals("System.Runtime.Remoting.Channels.Tcp.TcpClientTransportSink"))
                    break;
                sink = sink.NextChannelSink;
            }
            if (sink == null)
                throw new InvalidOperationException("TcpClientTransportSink could not be found in remoting sink chain.");

            //Get the ClientSocketCache property. This has a reference to the _connections hashtable
            FieldInfo fieldInfo = sink.GetType().GetField("ClientSocketCache",
                                                          BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldInfo == null)
                throw new InvalidOperationException(
                    "ClientSocketCache field count was not found in TcpClientTransportSink object.");

            object value = fieldInfo.GetValue(sink);
            if (value == null)
                throw new InvalidOperationException("ClientSocketCache field contains a null value.");

            // _connections is static, so GetValue takes null as the target. The table is shared by
            // all TCP client sinks in the app domain.
            fieldInfo = value.GetType().GetField("_connections", BindingFlags.NonPublic | BindingFlags.Static);
            if (fieldInfo == null)
                throw new InvalidOperationException("_connections field was not found in SocketCache object.");

            var connections = (Hashtable) fieldInfo.GetValue(null);
            if (connections == null)
                throw new InvalidOperationException("_connections field contains a null value.");

            return connections;
        }


        #region Nested Types

        /// <summary>
        /// Comparison modes used to determine whether any particular uri matches a registered uri.
        /// </summary>
        private enum UriComparisonMode
        {
            /// <summary>
            /// Matching occurs by strictly comparing match expressions with URIs.
            /// </summary>
            Exact,
            /// <summary>
            /// Matching operates using regular expression matching.
            /// </summary>
            WildcardMatch
        }

        /// <summary>
        /// Composite class, designed around composite pattern, that aggregates separate remoting client channels.  Used to route IPC 
        /// communication traffic through a single remoting channel. 
        /// </summary>
        private class RemotingCompositeChannel : IChannelSender, IChannel, ITrackingHandler
        {
            /// <summary>
            /// Non-public framework fields, used to swap the channel sink of a proxy's identity.
            /// They are resolved once, when the type is first used.
            /// </summary>
            private static FieldInfo identityFI = typeof(RealProxy).GetField("_identity",
                                           BindingFlags.NonPublic | BindingFlags.Instance);
            private static Type identityType = Type.GetType("System.Runtime.Remoting.Identity", false, true);
            private static FieldInfo channelSinkFI = identityType.GetField("_channelSink",
                                               BindingFlags.NonPublic | BindingFlags.Instance);

            private UriComparisonMode uriComparisonMode;
            private Dictionary<string, IChannel> channelCache;
            private string name;
            /// <summary>
            /// Initializes a new instance of <see cref="RemotingCompositeChannel"/> class.
            /// </summary>
            public RemotingCompositeChannel(string name)
                : this(name, UriComparisonMode.Exact)
            {
            }

            /// <summary>
            /// Initializes a new instance of <see cref="RemotingCompositeChannel"/> class.
            /// </summary>
            /// <param name="comparisonMode">Specifies an uri comparison mode: Exact or WildcardMatch.</param>
            public RemotingCompositeChannel(string name, UriComparisonMode comparisonMode)
            {
                this.name = name;
                uriComparisonMode = comparisonMode;

                switch (comparisonMode)
                {
                    case UriComparisonMode.Exact:
                        channelCache = new Dictionary<string, IChannel>();
                        break;

                    case UriComparisonMode.WildcardMatch:
                        channelCache = new Dictionary<string, IChannel>();
                        break;

                    default:
                        throw new ArgumentException("mode");
                }
                channelCache = new Dictionary<string, IChannel>();
                // Tracking handlers are global, so this instance is told about every object
                // unmarshaled in the app domain, not only its own. Each new composite adds another
                // handler.
                TrackingServices.RegisterTrackingHandler(this);
            }

            #region Public members

            /// <summary>
            /// Gets the channel cache dictionary.
            /// </summary>
            public Dictionary<string, IChannel> ChannelCache
            {
                get
                {
                    return channelCache;
                }
            }

            /// <summary>
            /// Gets the current uri comparison mode.
            /// </summary>
            public UriComparisonMode UriComparisonMode
            {
                get
                {
                    return uriComparisonMode;
                }
            }

            #endregion

            #region ITrackingHandler Members

            public void DisconnectedObject(object obj) { }

            public void MarshaledObject(object obj, ObjRef or) { }

            /// <summary>
            /// For client-activated proxies, replaces the identity's channel sink with one chosen
            /// by this composite. Calls then go through the sub-channel whose pattern matches the
            /// application URL. Other proxies, and URLs no sub-channel accepts, are left unchanged.
            /// </summary>
            public void UnmarshaledObject(object obj, ObjRef or)
            {
                Console.WriteLine("Unmarshalled object " + obj);
                if (RemotingServices.IsTransparentProxy(obj))
                {
                    Console.WriteLine("IS transparent Proxy");
                    // Assign the appropriate channel to the obj
                    ActivatedClientTypeEntry remoteType = RemotingConfiguration.IsRemotelyActivatedClientType(obj.GetType());
                    if (remoteType != null)
                    {
                        string objectURI;
                        IMessageSink clientSink = GetMessageSink(remoteType.ApplicationUrl, null, out objectURI);
                        if (clientSink != null)
                        {
                            // Get the Identity from the proxy
                            RealProxy realProxy = RemotingServices.GetRealProxy(obj);
                            object identity = identityFI.GetValue(realProxy);
                            // Now we can assign the channelSink member. We're in the right appdomain.
                            channelSinkFI.SetValue(identity, clientSink);
                        }
                    }
                }
            }

            #endregion

            #region IChannel Members

            /// <summary>
            /// Gets the channel properties; none are exposed.
            /// </summary>
            public IDictionary Properties
            {
                get { return null; }
            }

            #endregion

            #region IChannelSender Members

            /// <summary>
            /// Creates the message sink for the given url pattern.
            /// </summary>
            public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
            {
                // A null URL with channel data means a lookup by channel data alone, which the
                // composite does not route. Returning null lets remoting try other channels.
                objectURI = null;
                if (url == null && remoteChannelData != null)
                    return null;
                return GetMessageSink(url, remoteChannelData, out objectURI);
            }

            #endregion

            #region IChannelReceiver, IChannel, IChannelSender Members

            /// <summary>
            /// Gets the channel name.
            /// </summary>
            public string ChannelName
            {
                get { return name; }
            }

            /// <summary>
            /// Gets the channel priority.
            /// </summary>
            public int ChannelPriority
            {
                // When several registered channels can create a sink for the same URL, higher
                // priorities are asked first.
                get { return 25; }
            }

            /// <summary>
            /// Does not parse the url; always returns null.
            /// </summary>
            /// <param name="url">The uri pattern.</param>
            /// <param name="objectURI">Always set to null.</param>
            /// <returns>Always null.</returns>
            public string Parse(string url, out string objectURI)
            {
                objectURI = null;
                return null;
            }


            #endregion

            #region Add & Remove methods

            /// <summary>
            /// Associate a new channel with an uri pattern.
            /// </summary>
            /// <param name="url">The url to match against.</param>
            /// <param name="channel">The associated channel.</param>
            public void Add(string url, IChannel channel)
            {
                if (url == null)
                    throw new ArgumentException("url");
                if (channel == null)
                    throw new ArgumentException("channel");

                // Dictionary.Add throws ArgumentException when the same pattern is added twice.
                channelCache.Add(url, channel);
            }

            /// <summary>
            /// Removes the specified uri pattern from the list of the registered ones.
            /// </summary>
            /// <param name="url">The uri to remove.</param>
            public void Remove(string url)
            {
                if (url == null)
                    throw new ArgumentException("url");

                // Removing a pattern that was never added does nothing.
                if (channelCache.ContainsKey(url))
                    channelCache.Remove(url);
            }

            #endregion

            #region Private helper methods

            /// <summary>
            /// Asks each sub-channel whose pattern matches and stops at the first non-null sink.
            /// With no match the result is null and objectURI stays null. Patterns must not overlap
            /// if the choice is to be independent of dictionary order.
            /// </summary>
            private IMessageSink GetMessageSink(string urlToMatch, object remoteChannelData, out string objectURI)
            {
                objectURI = null;
                IMessageSink result = null;

                foreach (string registeredUrl in channelCache.Keys)
                {
                    IChannelSender channelSender = channelCache[registeredUrl] as IChannelSender;
                    if (channelSender != null && IsUrlAMatch(registeredUrl, urlToMatch))
                    {
                        result = channelSender.CreateMessageSink(urlToMatch, remoteChannelData, out objectURI);
                        if (result != null)
                            break;
                    }
                }

                return result;
            }

            #endregion

            private bool IsUrlAMatch(string uriPattern, string urlToMatch)
            {
                if (uriPattern == null || urlToMatch == null)
                    return false;

                if (uriComparisonMode == UriComparisonMode.Exact)
                {
                    return uriPattern.Equals(urlToMatch, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    Regex regex = new Regex(uriPattern);
                    return regex.IsMatch(urlToMatch);
                }
            }
        }

        #endregion
    }
}

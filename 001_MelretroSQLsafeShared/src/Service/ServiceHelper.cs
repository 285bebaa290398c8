namespace Melretro.SQLsafe.Shared.Service
{
	using System;
	using System.Collections;
	using System.Net.Security;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Ipc;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Security.AccessControl;
	using System.Runtime.Remoting.Lifetime;
	using System.Runtime.Serialization.Formatters;
	using System.Threading;

	/// <summary>
	/// Collection of Remoting service helper methods.
	/// </summary>
	public static class ServiceHelper
	{
		private static readonly object gcCollectLock = new object();

		private static readonly Random callIdGen = new Random();

		/// <summary>
		/// Registers the server channel.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="port">The port.</param>
		public static void RegisterServerChannel(string name, int port)
		{
			var formatter = new BinaryServerFormatterSinkProvider();
			formatter.TypeFilterLevel = TypeFilterLevel.Full;

			var channelProps = new Hashtable();
			channelProps["name"] = name + "+Ipc";
			channelProps["portName"] = name;
			channelProps["exclusiveAddressUse"] = false;
			channelProps["authorizedGroup"] = RemotingHelper.EveryoneGroupName;
			channelProps["secure"] = true;
			channelProps["protectionLevel"] = ProtectionLevel.EncryptAndSign;

			var server = new IpcServerChannel(channelProps, formatter);
			ChannelServices.RegisterChannel(server, false);

			if (port > 0)
			{
				var openFormatter = new BinaryServerFormatterSinkProvider();
				openFormatter.TypeFilterLevel = TypeFilterLevel.Low;

				var clrProps = new Hashtable();
				clrProps["machineName"] = Environment.MachineName;
				clrProps["name"] = name + "+Open";
				clrProps["port"] = port + 1;
				ChannelServices.RegisterChannel(new TcpServerChannel(clrProps, openFormatter), false);

				clrProps = new Hashtable();
				clrProps["machineName"] = Environment.MachineName;
				clrProps["name"] = name;
				clrProps["port"] = port;
				clrProps["secure"] = true;
				clrProps["protectionLevel"] = ProtectionLevel.EncryptAndSign;
				clrProps["impersonate"] = false; 
				ChannelServices.RegisterChannel(new TcpServerChannel(clrProps, formatter), true);
			}
		}

		/// <summary>
		/// Unregisters the server channel.
		/// </summary>
		/// <param name="channelName">Name of the channel.</param>
		public static void UnregisterServerChannel(string channelName)
		{
			var registered = ChannelServices.GetChannel(channelName);
			if (registered != null)
				ChannelServices.UnregisterChannel(registered);

			registered = ChannelServices.GetChannel(channelName + "+Open");
			if (registered != null)
				ChannelServices.UnregisterChannel(registered);

			registered = ChannelServices.GetChannel(channelName + "+Ipc");
			if (registered != null)
				ChannelServices.UnregisterChannel(registered);
		}

		/// <summary>
		/// Calls garbage collection.
		/// </summary>
		public static void ForceGarbageCollect()
		{
			lock (gcCollectLock)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
		}

		/// <summary>
		/// Sets the thread name to the specified text (if it is not set yet).
		/// </summary>
		/// <param name="ident">The text to use for the name.</param>
		public static void NameRemotingThread(string ident)
		{
			NameRemotingThread(ident, Thread.CurrentThread);
		}

		/// <summary>
		/// Sets the thread name of the specified thread to the specified text (if it is not set yet).
		/// </summary>
		/// <param name="ident">The text for the name.</param>
		/// <param name="thread">The thread to name.</param>
		public static void NameRemotingThread(string ident, Thread thread)
		{
			if (thread.Name == null)
				thread.Name = GetRemotingThreadName(ident);
		}

		/// <summary>
		/// Gets the thread manager thread name.
		/// </summary>
		/// <param name="ident">The id.</param>
		/// <returns>The text to use for the thread name.</returns>
		public static string GetRemotingThreadName(string ident)
		{
			return ident;
		}
	}
}

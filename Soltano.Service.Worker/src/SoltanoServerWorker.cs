/*
 * Keeps the worker's channel and client bookkeeping. Channels are added to, removed from and
 * looked up in the shared _openedChannels table under its lock, and each lock step is traced
 * through the sync logger. Channel lookups for a client also check that the client owns the
 * channel. Registering a client builds a Client with a lifetime event and a below-normal-priority
 * check thread, registers it, records placeholder adapter info and then starts the thread.
 * Unregistering tears things down in a fixed order: read results, monitoring groups, connections,
 * channels, the lifetime thread, and then the client record and its info. Failures come back as
 * result objects carrying an Error, and the public client methods turn any exception into such a
 * result.
 */
using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using System;
using System.Threading;

namespace Soltano.Service.Worker
{
	public partial class SoltanoServerWorker: Soltano.Service.Worker.Contracts.ISoltanoServerWorker
	{
		/// <summary>
		/// Looks up the driver by id and opens it only when the lookup succeeds. On failure it
		/// returns a new result with its own fixed error code instead of the lookup's error, so
		/// every bad driver id gives callers the same code.
		/// </summary>
		private GetDriverResult ConnectToDriver(OpenChannelRequest request)
		{
			var GetDriverResult = GetDriver(request.IdDriver);
			if (GetDriverResult.Failed)
			{
				_log.ROn?.Abort("invalid driver", request.HandleClient, request.IdDriver, 3722510342, LogCat.WorkerChannel, LogCat.Driver);
				return new GetDriverResult(new Error(3722510342, 4096));
			}
			// Open runs before returning, so a successful result always carries a driver that Open
			// has been called on.
			GetDriverResult.Driver.Open();
			return GetDriverResult;
		}
		/// <summary>
		/// Adds the channel under the table lock and wraps the handle that Add returns in a
		/// HandleResult. The channel list header log then records that handle with the driver name
		/// and the owning client.
		/// </summary>
		private HandleResult RegisterChannel(Channel channel)
		{
			// The counter value ties together the FcnCall, LockEnter and LockExit trace lines of
			// one call, so calls interleaved from several threads can be told apart in the sync
			// log. The same pattern recurs in every method here that locks a shared table.
			var  SyncCnt = ++_openedChannelsLockCnt;
			_log.RSync?.Sync(SyncSteps.FcnCall, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(RegisterChannel));
			HandleResult RegisterChannelResult;
			lock (_openedChannels)
			{
				_log.RSync?.Sync(SyncSteps.LockEnter, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(RegisterChannel));
				RegisterChannelResult = new HandleResult(_openedChannels.Add(channel));
			}
			_log.RSync?.Sync(SyncSteps.LockExit, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(RegisterChannel));
			_log.LogHeaderChannelList("add", RegisterChannelResult.Handle, channel.Driver.Name, channel.HandleClient);
			return RegisterChannelResult;
		}
		/// <summary>
		/// Closes the channel's connections in turn and stops at the first one the driver reports
		/// in use, returning an error. Connections closed before that point are not reopened here.
		/// An empty connection list returns success at once.
		/// </summary>
		private ServerResult CloseConnections(Channel channel)
		{
			var connections = GetConnections(channel);
			_log.RNeop?.Neop("connection cnt", channel.Name, connections.Count, LogCat.WorkerChannel, LogCat.Connection);
			foreach (var connection in connections)
			{
				if (IsConnectionInUse(channel.Driver,connection.Id))
				{
					_log.ROn?.Abort("connection in use", channel.Name, channel.Driver, connection.Id, 3722444801, LogCat.WorkerChannel, LogCat.Connection);
					return new ServerResult(new Error(3722444801,4096));
				}
				_log.RNeop?.Neop("close connection", connection.Id, LogCat.WorkerChannel, LogCat.Connection);
				// The close request carries the channel's own client handle, so each connection is
				// closed on behalf of the client that owns the channel.
				CloseConnection(new CloseConnectionRequest { HandleClient = channel.HandleClient, HandleConnection = connection.Handle });
			}
			return new ServerResult();
		}
		/// <summary>
		/// Removes the handle under the table lock. The header log gets an empty name because only
		/// the handle is known here, not the channel.
		/// </summary>
		private void UnregisterChannel(uint handle)
		{
			var  SyncCnt = ++_openedChannelsLockCnt;
			_log.RSync?.Sync(SyncSteps.FcnCall, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(UnregisterChannel));
			lock (_openedChannels)
			{
				_log.RSync?.Sync(SyncSteps.LockEnter, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(UnregisterChannel));
				_openedChannels.Remove(handle);
			}
			_log.RSync?.Sync(SyncSteps.LockExit, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(UnregisterChannel));
			_log.LogHeaderChannelList("remove", handle, "");
		}
		/// <summary>
		/// Resolves a channel handle and then checks ownership. An unknown handle gives an
		/// invalid-channel error. A channel owned by another client gives ClientInvalid in the
		/// INTERNAL group. For example, channel 7 registered by client 3 but asked for by client 4
		/// fails with ClientInvalid.
		/// </summary>
		internal GetChannelResult GetChannel(uint handleClient, uint handleChannel)
		{
			var channel = GetChannel(handleChannel);
			if (channel == null)
			{
				_log.ROn?.Abort("invalid channel", handleChannel, 3722510341, LogCat.WorkerChannel);
				return new GetChannelResult(new Error(3722510341, 4096));
			}

			if (channel.HandleClient != handleClient)
			{
				_log.ROn?.Abort("invalid client", channel.HandleClient, handleClient, (uint)ServiceErrors.ClientInvalid, LogCat.WorkerChannel, LogCat.Client);
				return new GetChannelResult(new Error((uint)ServiceErrors.ClientInvalid, (uint)ErrorGroups.INTERNAL));
			}
			_log.RDbg?.Dbg("found", handleChannel, channel.Name, LogCat.WorkerChannel);
			return new GetChannelResult(channel);
		}
		/// <summary>
		/// Returns the channel stored under the handle, or null when the table yields none, so
		/// callers must check for null. Only the indexer read happens inside the lock; the logging
		/// after it does not.
		/// </summary>
		internal Channel GetChannel(uint handleChannel)
		{
			Channel channel = null;
			var SyncCnt = ++_openedChannelsLockCnt;
			_log.RSync?.Sync(SyncSteps.FcnCall, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(GetChannel));
			lock (_openedChannels)
			{
				_log.RSync?.Sync(SyncSteps.LockEnter, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(GetChannel));
				if (_openedChannels == null)
				{
					_log.RSync?.Sync(SyncSteps.LockExit, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(GetChannel));
					return channel;
				}
				channel = _openedChannels[handleChannel];
			}
			_log.RSync?.Sync(SyncSteps.LockExit, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(GetChannel));
			if (channel == null)
			{
				_log.ROn?.Abort("invalid channel", handleChannel, 3722510341, LogCat.WorkerChannel);
				return null;
			}

			_log.RDbg?.Dbg("found", handleChannel, channel.Name, LogCat.WorkerChannel);
			return channel;

		}
		/// <summary>
		/// Writes one standard-log line per open channel, or "no channels" when the table is empty.
		/// The lock is taken only when _log.StdReleased is true.
		/// </summary>
		public void ListChannels()
		{
			if (_log.StdReleased)
			{
				var  SyncCnt = ++_openedChannelsLockCnt;
				_log.RSync?.Sync(SyncSteps.FcnCall, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(ListChannels));
				// Every writer shown here also locks _openedChannels, so the entries cannot change
				// while they are being enumerated.
				lock (_openedChannels)
				{
					_log.RSync?.Sync(SyncSteps.LockEnter, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(ListChannels));
					if (_openedChannels.Entries.Count > 0)
					{
						foreach (var channel in _openedChannels.Entries)
						{
							_log.Std("list", channel.Handle, channel.Name, channel.HandleClient, channel.Driver.Name, LogCat.WorkerChannel);
						}
					}
					else
					{
						_log.Std("no channels", LogCat.WorkerChannel);
					}

				}
				_log.RSync?.Sync(SyncSteps.LockExit, nameof(_openedChannels), _openedChannels.GetHashCode(), SyncCnt, nameof(ListChannels));
			}
		}
		/// <summary>
		/// Builds the client with a signalled lifetime event and a thread that is not yet started.
		/// It registers the client and starts the thread only afterwards, so the thread receives
		/// the client's registered handle.
		/// </summary>
		public HandleResult RegisterClient(RegisterClientRequest request)
		{
			try
			{
				_log.RStd?.Std("enter", request.ClientId, request.TimeoutLifetime, LogCat.WorkerClient, LogCat.Api);
				GC.Collect();
				var UntilClientIsLost = new AutoResetEvent(true);
				var checkClientLifetimeThread = new Thread(CheckClientLifetimeThread)
				{ Priority = ThreadPriority.BelowNormal};
				var client = new Client(request.ClientId, request.TimeoutLifetime, UntilClientIsLost, checkClientLifetimeThread, _log);

				var registerClientResult = RegisterClient(client);
				// On failure the check thread was never started, and the unregistered client
				// object is simply dropped.
				if(registerClientResult.Failed)
				{
					_log.ROn?.Abort("register client", request.ClientId, registerClientResult.Error.ErrorCode, LogCat.WorkerClient, LogCat.Api);
					return registerClientResult;
				}
				// Placeholder adapter info is logged for the new handle; SetClientInfo can later
				// log real info for it.
				SetClientInfo(new SetClientInfoRequest { HandleClient = registerClientResult.Handle, Info = "no adapter info" });
				// A lifetime timeout of zero starts a second thread, running
				// LifetimeEventSetThread, for the same handle. The caller then sleeps 5 ms before
				// starting the check thread.
				if (request.TimeoutLifetime == 0)
				{
					var WakeupForClientIsLost = new Thread(LifetimeEventSetThread)
					{ Priority = ThreadPriority.BelowNormal};
					WakeupForClientIsLost.Start(client.Handle);
					Thread.Sleep(5);
				}
				checkClientLifetimeThread.Start(client.Handle);
				// Sleep(0) gives up the rest of the current time slice to other ready threads.
				Thread.Sleep(0);
				_log.RNeop?.Neop("started lifetime thread", checkClientLifetimeThread.ManagedThreadId, checkClientLifetimeThread.Priority, LogCat.WorkerClient);
				_log.LogHeaderClientList("add", registerClientResult.Handle, client.Id);
				_log.ROn?.On("leave", client.Id, request.TimeoutLifetime, registerClientResult.Handle, registerClientResult.Error.ErrorCode, LogCat.WorkerClient, LogCat.Api);
				return registerClientResult;
			}
			catch (Exception ex)
			{
				// Any exception becomes a failure result with class 1 and the exception's HResult
				// cast to uint as its code. For example, an HResult of -1 becomes 4294967295.
				_log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, LogCat.WorkerClient, LogCat.Api);
				return new HandleResult(new Error((uint)ex.HResult, 1));
			}
		}
		/// <summary>
		/// Each teardown step returns at its first failure. Steps already done stay done, and the
		/// client stays registered.
		/// </summary>
		public ServerResult UnregisterClient(Soltano.Service.Contracts.UnregisterClientRequest request, bool terminateCheckClientLifetimeThread = true)
		{
			try
			{
				_log.RStd?.Std("enter", request.HandleClient, LogCat.WorkerClient, LogCat.Api);
				// This single lookup result is reused later to stop the lifetime thread and to
				// remove the client record.
				var getClientResult = GetClientAndSetLifetimeEvent(request.HandleClient);
				if (getClientResult.Failed)
				{
					_log.ROn?.Abort("invalid client", request.HandleClient, getClientResult.Error.ErrorCode, LogCat.WorkerClient, LogCat.Api);
					return getClientResult;
				}
				_log.RNeop?.Neop("got client", request.HandleClient, getClientResult.Client.Id, LogCat.WorkerClient);
				var  SyncCnt = ++_readResultsPerClientLockCnt;
				_log.RSync?.Sync(SyncSteps.FcnCall, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), SyncCnt, nameof(UnregisterClient));
				// The client's pending read results are dropped first, under that table's own
				// lock.
				lock (_readResultsPerClient)
				{
					_log.RSync?.Sync(SyncSteps.LockEnter, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), SyncCnt, nameof(UnregisterClient));
					if (_readResultsPerClient.ContainsKey(request.HandleClient))
					{
						_readResultsPerClient.TryRemove(request.HandleClient, out var _);
					}
				}
				_log.RSync?.Sync(SyncSteps.LockExit, nameof(_readResultsPerClient), _readResultsPerClient.GetHashCode(), SyncCnt, nameof(UnregisterClient));
				// Monitoring groups go first, then connections, then channels, all selected by the
				// client handle.
				var removeMonitoringGroupsResult = RemoveMonitoringGroups(request.HandleClient);
				if (removeMonitoringGroupsResult.Failed)
				{
					_log.ROn?.Abort("MonitoringGroups", request.HandleClient, getClientResult.Client.Id, removeMonitoringGroupsResult.Error.ErrorCode, removeMonitoringGroupsResult.Error.ErrorClass, LogCat.WorkerClient, LogCat.Api);
					return removeMonitoringGroupsResult;
				}
				var closeConnectionsResult = RemoveConnections(request.HandleClient);
				if (closeConnectionsResult.Failed)
				{
					_log.ROn?.Abort("Connections", request.HandleClient, getClientResult.Client.Id, closeConnectionsResult.Error.ErrorCode, closeConnectionsResult.Error.ErrorClass, LogCat.WorkerClient, LogCat.Api);
					return closeConnectionsResult;
				}
				var closeChannelsResult = RemoveChannels(request.HandleClient);
				if (closeChannelsResult.Failed)
				{
					_log.ROn?.Abort("Channels", request.HandleClient, getClientResult.Client.Id, closeChannelsResult.Error.ErrorCode, closeChannelsResult.Error.ErrorClass, LogCat.WorkerClient, LogCat.Api);
					return closeChannelsResult;
				}
				// Passing false leaves the lifetime-check thread alone. The default, true, stops
				// it before the client record is removed.
				if (terminateCheckClientLifetimeThread)
				{
					TerminateCheckClientLifetimeThread(getClientResult);
				}
				var unregisterClientResult = UnregisterClient(getClientResult);
				if (unregisterClientResult.Failed)
				{
					_log.ROn?.Abort("Client", request.HandleClient, getClientResult.Client.Id, unregisterClientResult.Error.ErrorCode, unregisterClientResult.Error.ErrorClass, LogCat.WorkerClient, LogCat.Api);
					return unregisterClientResult;
				}
				// The adapter-info and client-list header entries are removed only after the
				// client record is gone. GC.Collect then runs, just as at registration.
				DeleteClientInfo(new Soltano.Service.Contracts.DeleteClientInfoRequest { HandleClient = request.HandleClient });
				_log.LogHeaderClientList("remove", request.HandleClient, "");
				GC.Collect();
				_log.ROn?.On("leave", request.HandleClient, getClientResult.Client.Id, LogCat.WorkerClient, LogCat.Api);
				return new ServerResult();
			}
			catch (Exception ex)
			{
				_log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, LogCat.WorkerClient, LogCat.Api);
				return new HandleResult(new Error((uint)ex.HResult, 1));
			}

		}
		/// <summary>
		/// Keep-alive entry point. It succeeds when GetClientAndSetLifetimeEvent finds the handle.
		/// An unknown handle yields a fixed error code instead of the lookup's own error.
		/// </summary>
		public ServerResult ClientLifetime(ClientLifetimeRequest request)
		{
			try
			{
				_log.RNeop?.Neop("enter", request.HandleClient, LogCat.WorkerClient, LogCat.Api);
				var getClientResult = GetClientAndSetLifetimeEvent(request.HandleClient);
				if (getClientResult.Failed)
				{
					_log.ROn?.Abort("invalid client", request.HandleClient, 3722510337, LogCat.WorkerClient, LogCat.Api);
					return new ServerResult(new Error(3722510337, 4096));
				}
				_log.RStd?.Std("leave", request.HandleClient, LogCat.WorkerClient, LogCat.Api);
				return new ServerResult();
			}
			catch (Exception ex)
			{

				_log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult, LogCat.WorkerClient, LogCat.Api);
				return new HandleResult(new Error((uint)ex.HResult, 1));
			}
		}
		/// <summary>
		/// Only writes the info into the adapter info header log; nothing is stored in this class.
		/// </summary>
		public void SetClientInfo(SetClientInfoRequest request)
		{
			_log.LogHeaderAdapterInfoList("add", request.HandleClient, request.Info);
		}
		/// <summary>
		/// Mirrors SetClientInfo by logging a removal with empty text for the handle.
		/// </summary>
		public void DeleteClientInfo(Soltano.Service.Contracts.DeleteClientInfoRequest request)
		{
			_log.LogHeaderAdapterInfoList("remove", request.HandleClient, "");
		}
	}
}

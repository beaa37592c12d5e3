/*
 * Keeps the server worker's registry of clients. It lists, registers and unregisters clients,
 * closes the monitoring groups, connections and channels a client owns, and watches each client's
 * lifetime on its own thread. Each access to a shared collection locks that collection, and sync
 * log calls mark the points where the lock is requested, held and released. The lifetime thread
 * waits on the client's event: each signal restarts the wait, and a wait that times out
 * unregisters the client. TerminateCheckClientLifetimeThread stops that thread by setting a flag
 * and then signalling the event, so the woken loop sees the flag and returns.
 */
using Soltano.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using Soltano.Driver.Contracts;
using System.Linq;

using Soltano.Service.Worker.Contracts;

using Soltano.Logger;
using Soltano.Logger.Contracts;

namespace Soltano.Service.Worker
{
  public partial class SoltanoServerWorker
  {
    #region Properties

    /// <summary>
    /// Copies the client ids into a new list while holding the lock, so callers can enumerate the
    /// result without the lock. tmp joins the same ids for the log line only; for example, ids "a"
    /// and "b" give "a, b".
    /// </summary>
    public IEnumerable<string> RegisteredClients
    {
      get
      {
        _log.RStd?.Std();

        var clients = new List<string>();
        var tmp = string.Empty;

        // The lock counter is incremented inside a lambda, so it advances only when RSync is
        // non-null and Sync invokes that lambda.
        _log.RSync?.Sync(SyncSteps.AcquireLock, () => _registeredClients.GetHashCode(), () => ++_registeredClientsLockCnt);
        lock (_registeredClients)
        {
          _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
          foreach (var client in _registeredClients.Entries)
          {
            clients.Add(client.Id);
            if (!string.IsNullOrEmpty(tmp)) tmp += ", ";
            tmp += client.Id;
          }
        }
        _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);

        _log.RStd?.Std(clients.Count, tmp);
        return clients;
      }
    }

    #endregion // Properties

    #region Clients

    #region Methods

    /// <summary>
    /// Adds the client under the registry lock and wraps Add's return value in a HandleResult. An
    /// exception is logged and returned as an error carrying its HResult and the Exception error
    /// type. The catch writes the release sync entry itself before its early return, because that
    /// return skips the entry after the lock block.
    /// </summary>
    private HandleResult RegisterClient(Client client)
    {
      HandleResult res;
      _log.RSync?.Sync(SyncSteps.AcquireLock, () => _registeredClients.GetHashCode(), () => ++_registeredClientsLockCnt);
      lock (_registeredClients)
      {
        _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
        try
        {
          res = new HandleResult(_registeredClients.Add(client));
        }
        catch (Exception ex)
        {
          _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult);
          _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
          return new HandleResult(new Error((uint)ex.HResult, (int)ErrorTypeEnum.Exception));
        }
      }
      _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
      return res;
    }

    /// <summary>
    /// Removes the client by its handle under the registry lock. Success is returned whenever
    /// Remove does not throw; an exception becomes an error result, as in RegisterClient.
    /// </summary>
    private ServerResult UnregisterClient(GetClientResult requClientRes)
    {
      _log.RSync?.Sync(SyncSteps.AcquireLock, () => _registeredClients.GetHashCode(), () => ++_registeredClientsLockCnt);
      lock (_registeredClients)
      {
        _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
        try
        {
          _registeredClients.Remove(requClientRes.Client.Handle);
          _log.RDbg?.Dbg("client removed", requClientRes.Client.Handle, requClientRes.Client.Id);
        }
        catch (Exception ex)
        {
          _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult);
          _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
          return new ServerResult(new Error((uint)ex.HResult, (int)ErrorTypeEnum.Exception));
        }
      }
      _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
      // return success
      return new ServerResult();
    }

    /// <summary>
    /// Closes every monitoring group whose HandleClient matches, calling CloseMonitoringGroup while
    /// the MonitoringGroups lock is held. Because C# locks are reentrant, a close that locks
    /// MonitoringGroups again on this thread does not block. The first exception ends the scan, so
    /// later groups stay open.
    /// </summary>
    private ServerResult RemoveMonitoringGroups(uint handleClient)
    {
      _log.RSync?.Sync(SyncSteps.AcquireLock, () => MonitoringGroups.GetHashCode(), () => ++MonitoringGroupsLockCnt);
      lock (MonitoringGroups)
      {
        _log.RSync?.Sync(SyncSteps.AcquiredLock, () => MonitoringGroups.GetHashCode(), () => MonitoringGroupsLockCnt);
        try
        {
          foreach (var group in MonitoringGroups.Entries)
          {
            if (group.HandleClient == handleClient)
            {
              _log.RNeop?.Neop("found pending group", handleClient, group.Handle);
              CloseMonitoringGroup(new CloseMonitoringGroupRequest() { HandleClient = handleClient, HandleGroup = group.Handle });
            }
          }
        }
        catch (Exception ex)
        {
          _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult);
          _log.RSync?.Sync(SyncSteps.ReleaseLock, () => MonitoringGroups.GetHashCode(), () => MonitoringGroupsLockCnt);
          return new ServerResult((uint)ex.HResult, (int)ErrorTypeEnum.Exception);
        }
      }
      _log.RSync?.Sync(SyncSteps.ReleaseLock, () => MonitoringGroups.GetHashCode(), () => MonitoringGroupsLockCnt);

      // return success
      return new ServerResult();
    }

    /// <summary>
    /// Closes every connection whose HandleClient matches, calling CloseConnection with the
    /// _connections lock held. The first exception ends the scan and is returned as an error
    /// result.
    /// </summary>
    private ServerResult RemoveConnections(uint handleClient)
    {
      _log.RSync?.Sync(SyncSteps.AcquireLock, () => _connections.GetHashCode(), () => ++_connectionsLockCnt);
      lock (_connections)
      {
        _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _connections.GetHashCode(), () => _connectionsLockCnt);
        try
        {
          foreach (var conn in _connections.Entries)
          {
            if (conn.HandleClient == handleClient)
            {
              _log.RNeop?.Neop("found pending connection", handleClient, conn.Handle, conn.Id);
              CloseConnection(new CloseConnectionRequest() { HandleClient = handleClient, HandleConnection = conn.Handle });
            }
          }
        }
        catch (Exception ex)
        {
          _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult);
          _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _connections.GetHashCode(), () => _connectionsLockCnt);
          return new ServerResult(new Error((uint)ex.HResult, (int)ErrorTypeEnum.Exception));
        }
      }
      _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _connections.GetHashCode(), () => _connectionsLockCnt);
      return new ServerResult();
    }

    /// <summary>
    /// Closes every opened channel whose HandleClient matches, calling CloseChannel with the
    /// _openedChannels lock held. The first exception ends the scan and is returned as an error
    /// result.
    /// </summary>
    private ServerResult RemoveChannels(uint handleClient)
    {
      _log.RSync?.Sync(SyncSteps.AcquireLock, () => _openedChannels.GetHashCode(), () => ++_openedChannelsLockCnt);
      lock (_openedChannels)
      {
        _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _openedChannels.GetHashCode(), () => _openedChannelsLockCnt);
        try
        {
          foreach (var channel in _openedChannels.Entries)
          {
            if (channel.HandleClient == handleClient)
            {
              _log.RNeop?.Neop("found pending channel", handleClient, channel.Handle, channel.Id);
              CloseChannel(new CloseChannelRequest() { HandleClient = handleClient, HandleChannel = channel.Handle });
            }
          }
        }
        catch (Exception ex)
        {
          _log.ROn?.Catch("ABORT", ex.ToString(), ex.HResult);
          _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _openedChannels.GetHashCode(), () => _openedChannelsLockCnt);
          return new ServerResult(new Error((uint)ex.HResult, (int)ErrorTypeEnum.Exception));
        }
      }
      _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _openedChannels.GetHashCode(), () => _openedChannelsLockCnt);
      return new ServerResult();
    }

    private void TerminateCheckClientLifetimeThread(GetClientResult requClientRes)
    {
      // The flag must be set before the event is signalled; otherwise the woken loop would treat
      // the signal as a normal lifetime event and wait again.
      requClientRes.Client.TerminateLifetimeThread = true;
      _log.RSync?.Sync(SyncSteps.SendEvent, () => requClientRes.Client.LifetimeEvent.GetHashCode());
      requClientRes.Client.LifetimeEvent.Set();

      // Waits up to twice the client's Timeout in milliseconds, for example 3000 ms for a Timeout
      // of 1500, then aborts a thread that is still running. With Timeout 0 the join does not wait
      // at all.
      if (!requClientRes.Client.LifetimeThread.Join((int)requClientRes.Client.Timeout * 2))
      {
        requClientRes.Client.LifetimeThread.Abort();
      }
    }

    /// <summary>
    /// Writes each client's handle and id, or "no clients", only while the std log is released. The
    /// flag is checked before locking, so no lock is taken when this output is off, and checked
    /// again once the lock is held.
    /// </summary>
    public void ListClients()
    {
      if (_log.StdReleased)
      {
        _log.RSync?.Sync(SyncSteps.AcquireLock, () => _registeredClients.GetHashCode(), () => ++_registeredClientsLockCnt);
        lock (_registeredClients)
        {
          _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);

          if (_log.StdReleased)
          {
            if (_registeredClients.Entries.Count > 0)
            {
              foreach (var client in _registeredClients.Entries)
              {
                _log.Std(client.Handle, client.Id);
              }
            }
            else
            {
              _log.Std("no clients");
            }
          }
        }
        _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
      }
    }

    /// <summary>
    /// Thread body that receives the client handle as a boxed object; the casts to uint need it to
    /// be a boxed uint. The client is looked up under the registry lock, and an unknown handle logs
    /// an abort and ends the thread.
    /// </summary>
    private void CheckClientLifetimeThread(object handleClient)
    {
      _log.RNeop?.Neop("enter", handleClient);

      _log.RSync?.Sync(SyncSteps.AcquireLock, () => _registeredClients.GetHashCode(), () => ++_registeredClientsLockCnt);
      Client client;
      lock (_registeredClients)
      {
        _log.RSync?.Sync(SyncSteps.AcquiredLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
        client = _registeredClients[(uint)handleClient];
      }
      _log.RSync?.Sync(SyncSteps.ReleaseLock, () => _registeredClients.GetHashCode(), () => _registeredClientsLockCnt);
      if (client == null)
      {
        _log.ROn?.Abort("invalid handle", (uint)handleClient);
        return;
      }
      var timeout = TimeSpan.FromMilliseconds(client.Timeout);
      // A Timeout of 0 would make WaitOne return at once, so the wait falls back to 2000 ms.
      if (client.Timeout == 0)
      {
        timeout = TimeSpan.FromMilliseconds(2000);
      }

      _log.RStd?.Std("start loop", handleClient, timeout);

      _log.RSync?.Sync(SyncSteps.WaitEventFirst, () => client.LifetimeEvent.GetHashCode());
      // WaitOne returns true only if the event is signalled before the timeout elapses.
      var gotLifetimeEvent = client.LifetimeEvent.WaitOne(timeout);
      _log.RSync?.Sync(SyncSteps.WaitEventSecond, () => client.LifetimeEvent.GetHashCode(), () => gotLifetimeEvent);
      //If the event came from TerminateCheckClientLifetimeThread, we should exit
      while (gotLifetimeEvent)
      {
        _log.RDbg?.Dbg("got lifetime event", client.Id);
        // The terminate flag is read only after a wake-up, so termination depends on the event
        // being signalled after the flag is set.
        if (client.TerminateLifetimeThread)
        {
          _log.RStd?.Std("leave on regular terminate", handleClient);
          return;
        }
        _log.RSync?.Sync(SyncSteps.WaitEventFirst, () => client.LifetimeEvent.GetHashCode());
        gotLifetimeEvent = client.LifetimeEvent.WaitOne(timeout);
        _log.RSync?.Sync(SyncSteps.WaitEventSecond, () => client.LifetimeEvent.GetHashCode(), () => gotLifetimeEvent);
      }

      // Reached only after a wait times out. For example, with Timeout 500, 500 ms without a
      // signal ends the loop. The client is then unregistered through the request-based
      // UnregisterClient overload, and a log backup is created afterwards.
      _log.ROn?.Abort("lifetime violation, remove client", (uint)handleClient, client.Timeout);
      UnregisterClient(new UnregisterClientRequest() { HandleClient = (uint)handleClient }, false);

      _log.RStd?.Std("leave on lifetime violation", handleClient);
      
      _log.CreateLogBackup("Log backup on client lifetime violation");
    }

    #endregion // Methods

    #endregion // Clients
  }
}

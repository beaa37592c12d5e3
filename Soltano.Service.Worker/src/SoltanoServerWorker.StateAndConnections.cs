/*
 * Keeps the worker's shared tables of channels, clients, connections, drivers, monitoring groups
 * and per-driver and per-client read and write results, and provides the methods that check,
 * connect, register, look up, list and remove connections. Every access to the connection table is
 * done inside lock (_connections). Each lock is bracketed by sync log entries for attempt, locked
 * and release, tagged with the collection's hash code and a per-collection counter that is
 * incremented just before the attempt. CheckConnectionDuplicate, ConnectToDriver and
 * RegisterConnection each take an OpenConnectionRequest and return a result carrying either a
 * handle or an error. Where both locks are taken, _connections is held while _openedChannels is
 * locked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;

using Soltano.Logger;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;

using Soltano.Driver.Contracts;

using Soltano.Service.Worker.Contracts;

namespace Soltano.Service.Worker
{
  public partial class SoltanoServerWorker : ISoltanoServerWorker
  {
    
    /// <summary>
    /// Looked up by uint handle; the callers below treat a null from the indexer as an unknown
    /// handle.
    /// </summary>
    private readonly ManagedDictionary<Channel> _openedChannels = new ManagedDictionary<Channel>();
    private readonly ManagedDictionary<Client> _registeredClients = new ManagedDictionary<Client>();
    private readonly ManagedDictionary<Connection> _connections = new ManagedDictionary<Connection>();

    private readonly Dictionary<string, Driver> _loadedDrivers = new Dictionary<string, Driver>();

    internal readonly ManagedDictionary<MonitoringGroup> MonitoringGroups = new ManagedDictionary<MonitoringGroup>();
    internal readonly ConcurrentDictionary<uint, MonitoringResultsPerGroup> MonitoringResults = new ConcurrentDictionary<uint, MonitoringResultsPerGroup>();

    /// <summary>
    /// Read and write results are keyed by Driver instance; read results are also kept per uint key
    /// in _readResultsPerClient.
    /// </summary>
    private readonly ConcurrentDictionary<Driver, ReadParametersResult> _readResultsPerDriver = new ConcurrentDictionary<Driver, ReadParametersResult>();

    private readonly ConcurrentDictionary<uint, List<ReadParameterResult>> _readResultsPerClient = new ConcurrentDictionary<uint, List<ReadParameterResult>>();
    
    private readonly ConcurrentDictionary<Driver, WriteParametersResult> _writeResultsPerDriver = new ConcurrentDictionary<Driver, WriteParametersResult>();



    /// <summary>
    /// Clears the per-driver read and write result tables, each under its own lock, and logs the
    /// three sync steps for each lock.
    /// </summary>
    public SoltanoServerWorker (Logging log)
    {
      _log = log;

      _log.RNeop?.Neop ("start server worker", LogCat.INI);

      // The counter is bumped before the attempt entry, so the attempt, locked and release entries
      // of one acquisition carry the value it has after the increment; e.g. the first acquisition
      // logs 1 three times.
      ++_readResultsPerDriverLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_readResultsPerDriver", _readResultsPerDriver.GetHashCode (), _readResultsPerDriverLockCnt);
      lock (_readResultsPerDriver)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_readResultsPerDriver", _readResultsPerDriver.GetHashCode (), _readResultsPerDriverLockCnt);
        _readResultsPerDriver.Clear ();
      }
      _log.RSync?.Sync (SyncSteps.Release, "_readResultsPerDriver", _readResultsPerDriver.GetHashCode (), _readResultsPerDriverLockCnt);

      ++_writeResultsPerDriverLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_writeResultsPerDriver", _writeResultsPerDriver.GetHashCode (), _writeResultsPerDriverLockCnt);
      lock (_writeResultsPerDriver)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_writeResultsPerDriver", _writeResultsPerDriver.GetHashCode (), _writeResultsPerDriverLockCnt);
        _writeResultsPerDriver.Clear ();
      }
      _log.RSync?.Sync (SyncSteps.Release, "_writeResultsPerDriver", _writeResultsPerDriver.GetHashCode (), _writeResultsPerDriverLockCnt);

      _log.RStd?.Std ("leave");
    }

    /// <summary>
    /// Logs through _log?.Neop, so nothing is written and no exception is raised if _log is null
    /// when the finalizer runs.
    /// </summary>
    ~SoltanoServerWorker ()
    {
      _log?.Neop ("stop server worker", LogCat.INI);
    }

    public void OnStart ()
    {
      // The deadband is read from configuration at start, not in the constructor, with
      // MonitoringDeadbandPerMillDefault passed in as the default.
      _monitoringDeadbandPerMill = ReadDeadbandFromConfig(MonitoringDeadbandPerMillDefault);
      _log.RNeop?.Neop ("enter/leave", _monitoringDeadbandPerMill);
    }

    public void SetInterface (ISoltanoServiceInterface serviceInterface)
    {
      _serviceInterface = serviceInterface;
    }



    /// <summary>
    /// Returns the handle of an existing connection whose Id and client handle both match the
    /// request, an empty HandleResult when there is none, and an error result if the scan throws.
    /// The channel handle is not compared, so a request for the same Id from the same client on
    /// another channel also counts as a duplicate.
    /// </summary>
    private HandleResult CheckConnectionDuplicate (OpenConnectionRequest request)
    {
      try
      {
        ++_connectionsLockCnt;
        _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
        lock (_connections)
        {
          _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
          foreach (Connection c in _connections.Entries)
          {
            // some client and channels can have more than 1 connection with same id
            if ((request.IdConnection == c.Id) && (request.HandleClient == c.HandleClient))
            {
              _log.ROn?.Error ("leave, duplicated call", request.HandleClient, request.HandleChannel, request.IdConnection, c.Handle, 0);
              // The release entry is logged before returning from inside the lock block; leaving
              // the block frees the monitor.
              _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
              return new HandleResult (c.Handle);
            }
          }
        }
        _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      }
      catch (Exception e)
      {
        _log.ROn?.Catch ("ABORT", e.ToString (), e.HResult);
        _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
        // HResult is cast to UInt32 with group 1, so a negative HResult such as -2147467259
        // becomes error code 2147500037.
        return new HandleResult (new Error ((UInt32) e.HResult, 1u));
      }

      return new HandleResult ();
    }

    /// <summary>
    /// Asks the channel's driver to connect with the request's connection Id. A failed driver
    /// result is rewrapped as a HandleResult carrying the driver's error, and an exception becomes
    /// an error built from its HResult, so the caller gets a result in every case.
    /// </summary>
    private ServerResult ConnectToDriver (OpenConnectionRequest request, GetChannelResult channelRes)
    {
      ServerResult connectResult;

      try
      {
        connectResult = channelRes.Channel.Driver.Connect (request.IdConnection);
        if (connectResult.Failed)
        {
          _log.ROn?.Abort ("driver connect failed", request.HandleClient, request.HandleChannel, request.IdConnection, channelRes.Channel.Driver.Name, connectResult.Error.ErrorCode);
          return new HandleResult (connectResult.Error);
        }
      }
      catch (Exception e)
      {
        _log.ROn?.Catch ("ABORT", e.ToString (), e.HResult);
        return new HandleResult (new Error ((UInt32) e.HResult, 1u));
      }

      return connectResult;
    }

    /// <summary>
    /// Copies into a new list, under the lock, every connection whose channel handle equals the
    /// entry's handle; the caller can then iterate it without holding _connections. A channel with
    /// no connections yields an empty list, not null.
    /// </summary>
    private List<Connection> GetConnections (IManagedEntry channel)
    {
      List<Connection> conList = new List<Connection> ();


      ++_connectionsLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      lock (_connections)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
        foreach (Connection c in _connections.Entries)
        {
          if (c.HandleChannel == channel.Handle)
          {
            conList.Add (c);
          }
        }
      }
      _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

      return conList;
    }

    /// <summary>
    /// Adds the connection under the lock and wraps the handle returned by Add in the result; the
    /// request is used only for the header log entry.
    /// </summary>
    private HandleResult RegisterConnection (OpenConnectionRequest request, Connection connection)
    {
      HandleResult result;

      ++_connectionsLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      lock (_connections)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

        result = new HandleResult (_connections.Add (connection));
      }
      _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

      _log.RDbg?.Dbg ("added to connection list", connection.Id, ((ServerResult) result).Error.ErrorCode);
      _log.LogHeaderConnectionList ("add", result.Handle, request.IdConnection, request.HandleClient, request.HandleChannel);

      return result;
    }

    /// <summary>
    /// Monitoring parameters for the connection are removed before the connection leaves the table.
    /// handleClient is passed only to that step; the table removal uses just the connection handle.
    /// </summary>
    private void UnregisterConnection (uint handleClient, uint handleConnection)
    {
      RemoveMonitoringParametersPerConnection (handleClient, handleConnection);

      ++_connectionsLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      lock (_connections)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
        _log.RNeop?.Neop ("remove Connection", handleConnection);

        _connections.Remove (handleConnection);
      }
      _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

      _log.LogHeaderConnectionList ("remove", handleConnection, "");
    }

    public void ListConnections ()
    {
      // The whole listing, lock included, is skipped when _log.StdReleased is false.
      if (_log.StdReleased)
      {
        ++_connectionsLockCnt;
        _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
        lock (_connections)
        {
          _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

          // The count and the entries are read while the lock is held.
          if (_connections.Entries.Count > 0)
          {
            foreach (Connection c in _connections.Entries)
            {
              _log.Std (c.Handle, c.Id, c.HandleClient, c.HandleChannel);
            }
          }
          else
          {
            _log.Std ("no connections");
          }
        }
        _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      }
    }

    /// <summary>
    /// Reports whether any registered connection with the given Id belongs to a channel driven by
    /// the given driver. For each connection it takes _openedChannels while still holding
    /// _connections, one lookup at a time; code that took these two locks in the reverse order
    /// could deadlock against this loop. A connection whose channel handle is not in
    /// _openedChannels is skipped.
    /// </summary>
    private bool IsConnectionInUse (Driver driver, string idConnection)
    {
      ++_connectionsLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      lock (_connections)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

        foreach (Connection c in _connections.Entries)
        {
          ++_openedChannelsLockCnt;
          _log.RSync?.Sync (SyncSteps.AttemptLock, "_openedChannels", _openedChannels.GetHashCode (), _openedChannelsLockCnt);

          Channel channel;

          lock (_openedChannels)
          {
            _log.RSync?.Sync (SyncSteps.Locked, "_openedChannels", _openedChannels.GetHashCode (), _openedChannelsLockCnt);

            channel = _openedChannels[c.HandleChannel];
          }
          _log.RSync?.Sync (SyncSteps.Release, "_openedChannels", _openedChannels.GetHashCode (), _openedChannelsLockCnt);

          if ((channel != null) && (channel.Driver == driver) && (c.Id == idConnection))
          {
            _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
            return true;
          }
        }
        _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      }

      return false;
    }

    /// <summary>
    /// Looks the connection up by handle, then checks that it belongs to the calling client. An
    /// unknown handle gives ConnectionInvalid and a handle owned by another client gives
    /// ClientInvalid, both in the INTERNAL group; e.g. client 3 asking for a connection registered
    /// by client 5 gets ClientInvalid. The single-handle overload also logs its own abort entry, so
    /// an unknown handle is logged twice.
    /// </summary>
    internal GetConnectionResult GetConnection (uint handleClient, uint handleConnection)
    {
      Connection connection = GetConnection (handleConnection);

      if (connection == null)
      {
        _log.ROn?.Abort ("invalid connection", handleConnection, (uint) ServiceErrors.ConnectionInvalid);
        return new GetConnectionResult (new Error ((uint) ServiceErrors.ConnectionInvalid, (uint) ErrorGroups.INTERNAL));
      }

      if (connection.HandleClient != handleClient)
      {
        _log.ROn?.Abort ("invalid client", connection.HandleClient, handleClient, (uint) ServiceErrors.ClientInvalid);
        return new GetConnectionResult (new Error ((uint) ServiceErrors.ClientInvalid, (uint) ErrorGroups.INTERNAL));
      }

      _log.RDbg?.Dbg ("found", handleConnection, connection.Id);
      return new GetConnectionResult (connection);
    }

    /// <summary>
    /// Returns null, after an abort log entry, when the handle is not in the table. Only the lookup
    /// is done under _connections; the returned object is used by the caller after the lock is
    /// released.
    /// </summary>
    internal Connection GetConnection (uint handleConnection)
    {
      Connection connection;

      ++_connectionsLockCnt;
      _log.RSync?.Sync (SyncSteps.AttemptLock, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
      lock (_connections)
      {
        _log.RSync?.Sync (SyncSteps.Locked, "_connections", _connections.GetHashCode (), _connectionsLockCnt);
        connection = _connections[handleConnection];
      }
      _log.RSync?.Sync (SyncSteps.Release, "_connections", _connections.GetHashCode (), _connectionsLockCnt);

      if (connection == null)
      {
        _log.ROn?.Abort ("invalid connection", handleConnection, (uint) ServiceErrors.ConnectionInvalid);
        return null;
      }

      _log.RDbg?.Dbg ("found", handleConnection, connection.Id);
      return connection;
    }

  } // class SoltanoServerWorker
} // namespace

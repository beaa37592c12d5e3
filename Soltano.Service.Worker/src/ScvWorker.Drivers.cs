/*
 * Finds driver implementations in the application's base directory, keeps them in the shared
 * _loadedDrivers map and answers lookups against it. GetAvailableDrivers and GetDriver load the
 * map the first time they find it empty, through LoadDrivers, which scans each DLL with
 * LoadDriverImplementations and LoadDriverImplementationFromAssembly and wraps each IDriver in a
 * Driver keyed by its Id. Each read or change of the map's contents here happens while holding a
 * lock on the map itself, and each acquisition is logged as wait, enter and exit, tagged with a
 * byte taken from _loadedDriversLockCnt. LoadDrivers takes the same lock again from inside its
 * callers' lock, which works because C# monitors are reentrant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;
using Soltano.Service.Worker.Contracts;

namespace Soltano.Service.Worker
{
    public partial class SoltanoServerWorker : ISoltanoServerWorker
    {
       #region driver

        /// <summary>
        /// Two try levels: the outer catch covers failures in the client check and logging, and
        /// turns the exception's HResult into the error code; the inner catch maps any failure
        /// while loading or listing drivers to driver_error.
        /// </summary>
        public AvailableDriversResult GetAvailableDrivers(GetAvailableDriversRequest request)
        {
            try
            {
                _log.RNeop?.Neop("enter", request.HandleClient);
                // An unknown client handle is rejected before the driver map is touched.
                if (GetClientAndSetLifetimeEvent(request.HandleClient).Failed)
                {
                    _log.ROn?.Abort("invalid client", request.HandleClient, 0xDDE10001u /*invalid_handle*/);
                    return new AvailableDriversResult(new Error(0xDDE10001u, 0x1000) /*invalid_handle*/);
                }
                try
                {
                    // Keys are copied into a new list inside the lock, so the returned result does
                    // not depend on the map after the lock is released.
                    List<string> names = new List<string>();
                    byte lockId = ++_loadedDriversLockCnt;
                    _log.RSync?.Sync(SyncSteps.Wait, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                    lock (_loadedDrivers)
                    {
                        _log.RSync?.Sync(SyncSteps.Enter, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                        // If the scan found no drivers, the map stays empty, so every later call
                        // scans the directory again.
                        if (_loadedDrivers.Count == 0)
                        {
                            _log.RNeop?.Neop("load drivers");
                            LoadDrivers();
                        }
                        _log.RNeop?.Neop("drivers loaded");
                        foreach (string key in _loadedDrivers.Keys)
                        {
                            names.Add(key);
                            _log.RStd?.Std("found", key, _loadedDrivers[key].Name);
                        }
                    }
                    // The exit entry is written only on normal completion; if an exception leaves
                    // the lock block, the lock statement still releases the monitor but no exit is
                    // logged.
                    _log.RSync?.Sync(SyncSteps.Exit, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                    _log.RStd?.Std("leave",request.HandleClient, names.Count);
                    return new AvailableDriversResult(names);
                }
                catch (Exception e)
                {
                    _log.ROn?.Catch("ABORT", request.HandleClient, e.ToString());
                    return new AvailableDriversResult(new Error(0xDDE1000Au, 0x1000) /*driver_error*/);
                }
            }
            catch (Exception e)
            {
                _log.ROn?.Catch("ABORT", e.ToString(), e.HResult);
                // The cast keeps the bit pattern of a negative HResult, so a value such as
                // -2147024809 becomes 0x80070057.
                return new AvailableDriversResult(new Error((uint)e.HResult, 1));
            }
        }

        // PRIVATE
        private GetDriverResult GetDriver(string driverName)
        {
            // Returns the Driver stored under driverName, loading the map first if it is empty, or
            // a driver_not_found error when no key matches.
            Driver response;
            byte lockId = ++_loadedDriversLockCnt;
            _log.RSync?.Sync(SyncSteps.Wait, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
            lock (_loadedDrivers)
            {
                _log.RSync?.Sync(SyncSteps.Enter, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                if (_loadedDrivers.Count == 0)
                {
                    _log.RStd?.Std("load drivers");
                    LoadDrivers();
                }
                _log.RNeop?.Neop("drivers loaded");
                if (!_loadedDrivers.ContainsKey(driverName))
                {
                    _log.ROn?.Abort("not found", driverName, 0xDDE10006u /*driver_not_found*/);
                    // The exit entry is logged here because this return skips the logging after
                    // the lock block.
                    _log.RSync?.Sync(SyncSteps.Exit, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                    return new GetDriverResult(new Error(0xDDE10006u, 0x1000) /*driver_not_found*/);
                }
                response = _loadedDrivers[driverName];
            }
            _log.RSync?.Sync(SyncSteps.Exit, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
            _log.RStd?.Std("found", response.Id, response.Name);
            return new GetDriverResult(response);
        }

        /// <summary>
        /// Fills the map from the directory scan, but only while it is empty.
        /// </summary>
        private void LoadDrivers()
        {
            _log.RNeop?.Neop("enter");
            byte lockId = ++_loadedDriversLockCnt;
            _log.RSync?.Sync(SyncSteps.Wait, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
            lock (_loadedDrivers)
            {
                _log.RSync?.Sync(SyncSteps.Enter, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                // Callers have already checked Count inside their own lock, so this check matters
                // only when LoadDrivers is called without that check.
                if (_loadedDrivers.Count > 0)
                {
                    _log.ROn?.On("leave, drivers loaded", _loadedDrivers.Count);
                    _log.RSync?.Sync(SyncSteps.Exit, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                    return;
                }
                foreach (IDriver driver in LoadDriverImplementations())
                {
                    Driver x = new Driver(this, driver, _log);
                    _log.RStd?.Std("loaded", x.Id, x.Name);
                    // If this throws, the drivers added so far remain, Count is then above zero,
                    // and later calls do not retry loading.
                    _loadedDrivers.Add(x.Id, x);
                }
                _log.RNeop?.Neop("leave", _loadedDrivers.Count);
            }
            _log.RSync?.Sync(SyncSteps.Exit, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
        }

        /// <summary>
        /// Only the base directory itself is searched, not its subdirectories.
        /// </summary>
        private IEnumerable<IDriver> LoadDriverImplementations()
        {
            _log.RNeop?.Neop("enter");
            List<IDriver> result = new List<IDriver>();
            DirectoryInfo currentLocation = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            foreach (FileInfo file in currentLocation.GetFiles("*.dll"))
            {
                // The "*.dll" search pattern can also match longer extensions that start with
                // .dll, so the extension is compared exactly; this ordinal, case-sensitive
                // comparison also skips a file named like "X.DLL".
                if (file.Extension.Equals(".dll"))
                {
                    _log.RNeop?.Neop("check", file.Name);
                    IDriver instance = LoadDriverImplementationFromAssembly(file);
                    if (instance != null)
                    {
                        result.Add(instance);
                        _log.RNeop?.Neop("valid driver", instance.Name);
                    }
                }
            }
            _log.RNeop?.Neop("leave", result.Count);
            return result;
        }

        /// <summary>
        /// Returns an instance of the first public, non-abstract class in the assembly that
        /// implements IDriver; other matching types in the same assembly are ignored, and null
        /// means none was usable.
        /// </summary>
        private IDriver LoadDriverImplementationFromAssembly(FileSystemInfo fileToCheck)
        {
            _log.RNeop?.Neop("enter", fileToCheck.FullName);
            try
            {
                Type[] types = Assembly.LoadFile(fileToCheck.FullName).GetTypes();
                foreach (Type type in types)
                {
                    if (type.IsClass && type.IsPublic && !type.IsAbstract &&
                        typeof(IDriver).IsAssignableFrom(type))
                    {
                        _log.RNeop?.Neop("found", fileToCheck.Name, type.FullName);
                        // A type without a public parameterless constructor makes CreateInstance
                        // throw, which the general catch turns into a null result.
                        IDriver instance = Activator.CreateInstance(type) as IDriver;
                        if (instance == null)
                        {
                            _log.ROn?.Abort("driver failed", type.Name, fileToCheck.Name, 0xDDE10009u /*driver_loading_failed*/);
                        }
                        else
                        {
                            _log.RStd?.Std("driver created", type.Name, fileToCheck.Name);
                            // The same logger is passed for both InitLog parameters.
                            instance.InitLog(_log, _log);
                        }
                        return instance;
                    }
                }
            }
            catch (BadImageFormatException)
            {
                _log.ROn?.Catch("ABORT", "unmanaged", fileToCheck.Name);
                // ignore dll, might be unmanaged code
            }
            catch (ReflectionTypeLoadException)
            {
                _log.ROn?.Catch("ABORT", "corrupt", fileToCheck.Name);
                // ignore dll, is corrupt
            }
            catch (Exception e)
            {
                // Any other failure also skips just this file, so one bad DLL does not stop the
                // scan of the rest.
                _log.ROn?.Catch("ABORT", fileToCheck.Name, e.ToString());
            }
            _log.RNeop?.Neop("IDriver not found", fileToCheck.Name);
            return null;
        }

        /// <summary>
        /// Prints the keys only when standard logging is enabled. It never triggers loading, so
        /// before the first lookup it reports "no drivers".
        /// </summary>
        public void ListDrivers()
        {
            if (_log.StdReleased)
            {
                byte lockId = ++_loadedDriversLockCnt;
                _log.RSync?.Sync(SyncSteps.Wait, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                lock (_loadedDrivers)
                {
                    _log.RSync?.Sync(SyncSteps.Enter, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
                    if (_loadedDrivers.Count > 0)
                    {
                        foreach (string key in _loadedDrivers.Keys)
                        {
                            _log.Std(key);
                        }
                    }
                    else
                    {
                        _log.Std("no drivers");
                    }
                }
                _log.RSync?.Sync(SyncSteps.Exit, nameof(_loadedDrivers), _loadedDrivers.GetHashCode(), lockId);
            }
        }
        #endregion
    }
}

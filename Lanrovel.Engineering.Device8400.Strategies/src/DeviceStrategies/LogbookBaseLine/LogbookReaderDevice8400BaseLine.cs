/*
 * Reads a device's logbook one entry at a time through parameter communication and reports state
 * and progress to an observer. Read loops while the state is Reading. Each pass fetches one entry
 * through ReadValue and wraps its raw bytes with the device's error list. The loop ends as
 * Completed after eight entries, on an empty entry, or when an entry's bytes repeat the previous
 * entry's. It ends as Failed when an entry can't be read, and as Aborted after Abort. New entries
 * go into the returned logbook and are passed to the observer.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Practices.Unity;
using Lanrovel.Engineering.Device.Contracts.Strategies;
using Engineering;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook;
using Lanrovel.Engineering.Lxd.Common;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.Strategies;
using LanrovelXmlDocument;
using Lanrovel.Model.Device;

namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.LogbookBaseLine
{
    [StrategyComponent]
    class LogbookReaderDevice8400BaseLine : ILogbookStrategy
    {
        #region Private Fields
        private readonly object logbookLock = new object();
        private bool abortPending = false;
        /// <summary>
        /// Starts at the enum's default value and then holds the final state of the last Read,
        /// which is what SetState compares against.
        /// </summary>
        private LogbookReaderState currentState;
        private LogBookSetting logBookSetting;
        private LXDErrorList lxdErrorList;


        private ILxdDescriptionManager lxdDescriptionManager;
        private IParameterManager parameterManager;

        #endregion

        #region Public Methods

        [Dependency]
        public Engineering.Parameter.Contracts.Services.IParameterCommunication ParameterCommunication { get; set; }

        /// <summary>
        /// When no value has been set, the getter asks SystemManager to inject services into this
        /// instance and then returns the field; ParameterManager below works the same way.
        /// </summary>
        [Dependency]
        public Engineering.Device.Contracts.Services.ILxdDescriptionManager LxdDescriptionManager
        {
            get
            {
                if (lxdDescriptionManager == null)
                    SystemManager.InjectServices(this);
                return lxdDescriptionManager;
            }
            set { lxdDescriptionManager = value; }
        }

        [Dependency]
        public Engineering.Parameter.Contracts.Services.IParameterManager ParameterManager
        {
            get
            {
                if (parameterManager == null)
                    SystemManager.InjectServices(this);
                return parameterManager;
            }
            set { parameterManager = value; }
        }

        public Lanrovel.Model.Device.IDevice Device { get; set; }

        public ILogbook Read(ILogbookReaderObserver subscriber)
        {
            // Incremented before each entry is read, so it counts attempts. For example, if
            // entries 0 to 2 are valid and entry 3 is empty, the loop ends with 4.
            var readValues = (uint)0;
            var reduplicatedValue = false;

            LogbookDevice8400BaseLine logbook = new LogbookDevice8400BaseLine();
            this.abortPending = false;
            
            // Started is sent directly, skipping SetState's change check, so the observer gets it
            // on every call.
            subscriber.OnStateChanged(LogbookReaderState.Started, null, null);

            this.SetState(LogbookReaderState.Reading, subscriber);

            byte[] tempRawData = null;

            while (this.currentState == LogbookReaderState.Reading)
            {
                // abortPending is cleared at the start of each Read, so an Abort only stops the
                // read in progress.
                if (this.abortPending)
                {
                    this.SetState(LogbookReaderState.Aborted, subscriber);
                    break;
                }
                if (reduplicatedValue)
                {
                    reduplicatedValue = false;
                }
                // Caps the read at eight entries, indexes 0 to 7, which also keeps the (byte) cast
                // in ReadValue lossless.
                if (readValues >= MaxRingBufferItems)
                {
                    this.SetState(LogbookReaderState.Completed, subscriber);
                    break;
                }
                LogbookItemDevice8400BaseLine item = this.ReadValue(readValues++);
                if (item == null)
                {
                    this.SetState(LogbookReaderState.Failed, subscriber);
                    break;
                }
                // An entry with a zero error id and zero time is treated as empty and ends the
                // read.
                if (item.ErrorId == 0 && item.Time == 0)
                {
                    this.SetState(LogbookReaderState.Completed, subscriber);
                    break;
                }
                else if (item.EqualRawData(tempRawData) == true)
                {
                    this.SetState(LogbookReaderState.Completed, subscriber);
                    break;
                }
                else
                {
                    // Stored before the duplicate check, so a skipped duplicate still becomes the
                    // comparison base for the next entry.
                    tempRawData = item.RawData;
                    // Entries the logbook already holds are neither added nor reported, and
                    // reading goes on.
                    if (logbook.Contains(item))
                    {
                        reduplicatedValue = true;
                    }
                    else
                    {
                        lock (this.logbookLock)
                        {
                            logbook.AddItem(item);
                        }
                        subscriber.OnItemRead(item);
                        subscriber.OnProgressChanged(400, Convert.ToInt32(readValues));
                    }
                }
            }
            // Final progress reports the attempt count as both values.
            subscriber.OnProgressChanged(Convert.ToInt32(readValues), Convert.ToInt32(readValues));
            return logbook;
        }

        /// <summary>
        /// Columns come from a new LogbookDevice8400, not from the BaseLine logbook type that Read
        /// returns.
        /// </summary>
        public ReadOnlyCollection<LogbookColumn> LogbookColumns
        {
            get { return ((ILogbook)new LogbookDevice8400()).Columns; }
        }

        public void Abort()
        {
            // The flag is checked only at the top of the loop, so an entry already being read
            // finishes and is reported before Aborted.
            this.abortPending = true;
        }

        public ILogbookItem ConvertToLogbookItem(object data)
        {
            return null;
        }

        public bool CanDeleteLogbook
        {
            get { return true; }
        }

        /// <summary>
        /// Writes 1 to code 2/21. Success yields true, while a failed write's result is returned as
        /// is, with its error.
        /// </summary>
        public IResult<bool> DeleteLogbook()
        {
            IResult<bool> returnValue = new Result<bool>(false);
            var resultDeleteLogbook = this.ParameterCommunication.WriteByte(Device, new CodeId(2, 21), 1);

            if (!resultDeleteLogbook.HasError)
            {
                returnValue = new Result<bool>(true);
            }
            else
            {
                returnValue = resultDeleteLogbook;
            }
            return returnValue;
        }

        #endregion

        #region Private Properties

        private LogBookSetting LogBookSetting
        {
            get
            {
                if (logBookSetting == null)
                {
                    var lxd = LxdDescriptionManager.GetLxd(Device);
                    logBookSetting = new LogBookSetting(Device, lxd, ParameterManager);
                }
                return logBookSetting;
            }
        }

        /// <summary>
        /// Fetched from the device description on first use and then cached, so a later change of
        /// Device does not refresh it.
        /// </summary>
        private LXDErrorList LxdErrorList
        {
            get
            {
                if (lxdErrorList == null)
                {
                    var lxd = LxdDescriptionManager.GetLxd(Device);
                    lxdErrorList = lxd.ErrorList;
                }
                return lxdErrorList;
            }
        }

        private void SetState(LogbookReaderState value, ILogbookReaderObserver observer)
        {
            // Observers hear only real changes; setting the current state again sends nothing.
            if (this.currentState != value)
            {
                this.currentState = value;
                observer.OnStateChanged(this.currentState, null, null);
            }
        }

        /// <summary>
        /// Selects the entry by writing its index to code 171/0, then reads its bytes from 167/0.
        /// An error on either step, or a NullReferenceException, yields null, which Read turns into
        /// Failed. Other exceptions propagate.
        /// </summary>
        private LogbookItemDevice8400BaseLine ReadValue(uint line)
        {
            try
            {
                var resultSelectEvent = this.ParameterCommunication.WriteByte(Device, new CodeId(171, 0), (byte)line);

                if (!resultSelectEvent.HasError)
                {
                    var valueCodeId = new CodeId(167, 0);
                    var resultValue = this.ParameterCommunication.ReadByteArray(Device, valueCodeId);

                    if (!resultValue.HasError)
                    {
                        var rawData = resultValue.ResultObject;

                        return new LogbookItemDevice8400BaseLine(line, LxdErrorList, rawData);
                    }
                }
            }
            catch (NullReferenceException)
            {
                return null;
            }
            catch
            {
                throw;
            }
            return null;
        }

        private static int MaxRingBufferItems
        {
            get { return 8; }
        }


        #endregion
    }
}

/*
 * Keeps the latest read result for one monitored parameter and decides whether a new driver result
 * counts as a change. StoreNewResult checks the new result with IsDifferent and stores it when it
 * differs or when WriteFlag is set; storing sets HasUpdatedResult, moves LastRefreshTimeStamp and
 * clears WriteFlag. CollectLastResult hands the stored result out and clears HasUpdatedResult.
 * Values compared as double or float use a dead band relative to the old value, but an unchanged
 * value still counts as changed once five seconds have passed since the last store.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Soltano.Logger.Contracts;
using Soltano.Service.Contracts;

namespace Soltano.Service.Worker {
    internal class MonitoringEntry : IManagedEntry {
        private const int ValueDifferenceThresholdTimeInSeconds = 5;

        private readonly double _deadBand;
        public bool WriteFlag;
        private readonly ISoltanoLog _log;

        private const LogCat LogMask = LogCat.Api | LogCat.Enter;

        public uint Handle { get; private set; }

        public uint HandleClient { get; }
        public uint HandleChannel { get; }
        public uint HandleConnection => Parameter.HandleConnection;
        public Parameter Parameter { get; }

        public ReadParameterResult LastParameterResult { get; private set; }
        public bool HasUpdatedResult { get; private set; }
        public DateTime LastRefreshTimeStamp { get; set; }
        public uint HandleGroup { get; }

        public MonitoringEntry(
            uint handleClient,
            uint handleChannel,
            uint handleGroup,
            Parameter parameter,
            uint deadBandPerMill,
            ISoltanoLog log) {
            HandleClient = handleClient;
            HandleChannel = handleChannel;
            HandleGroup = handleGroup;
            Parameter = parameter;
            LastRefreshTimeStamp = DateTime.MinValue;
            // Per mill to fraction: 50 becomes 0.05, so the dead band is 5% of the old value's
            // magnitude.
            _deadBand = deadBandPerMill / 1000d;
            _log = log;
        }
        public void StoreNewResult(ReadParameterResult driverResult, DateTime timeStamp) {
            bool differenceDetected = IsDifferent(driverResult, LastParameterResult, timeStamp);
            _log.RNeop?.Neop("enter", differenceDetected, WriteFlag, LogMask);
            // A set WriteFlag forces the store even when nothing changed, and the flag is cleared
            // again once the result is stored.
            if (IsDifferent(driverResult, LastParameterResult, timeStamp) || WriteFlag) {
                HasUpdatedResult = true;
                LastParameterResult = driverResult;
                LastRefreshTimeStamp = timeStamp;
                SetWriteFlag(false);
            }
        }

        public ReadParameterResult CollectLastResult() {
            // Only the update marker is reset; the stored result stays until StoreNewResult
            // replaces it.
            HasUpdatedResult = false;
            return LastParameterResult;
        }

        private bool IsDifferent(ReadParameterResult newResult, ReadParameterResult oldResult, DateTime newTimestamp) {
            _log.RNeop?.Neop("enter", LogMask);

            // A missing new result is a change only if a result was stored before.
            if (newResult == null) {
                return oldResult != null;
            }
            if (oldResult == null) {
                return true;
            }
            // A failure differs from an earlier success, or from an earlier failure whose error
            // differs.
            if (newResult.Failed) {
                return oldResult.Success || newResult.Error.IsDifferent(oldResult.Error);
            }
            if (newResult.Success && oldResult.Failed) {
                return true;
            }
            if (newResult.Value == null) {
                return oldResult.Value != null;
            }
            if (oldResult.Value == null) {
                return newResult.Value != null;
            }
            if (newResult.Value.GetType() != oldResult.Value.GetType()) {
                return true;
            }
            // Example: old 100.0 with a 0.05 band gives 5.0; a new 104.0 differs by 4.0, so it
            // counts only if five seconds have passed.
            if (oldResult.Parameter.DataType == 5) {
                double oldValue = Convert.ToDouble(oldResult.Value);
                double newValue = Convert.ToDouble(newResult.Value);
                double diff = Math.Abs(oldValue - newValue);
                // An old value of zero gives a zero band, so any nonzero difference counts.
                double deadBand = Math.Abs(oldValue) * _deadBand;
                return IsFloatingPointValueDifferent(newTimestamp, diff, deadBand);
            }
            if (oldResult.Parameter.DataType == 4) {
                float oldValue = Convert.ToSingle(oldResult.Value);
                float newValue = Convert.ToSingle(newResult.Value);
                float diff = Math.Abs(oldValue - newValue);
                double deadBand = Math.Abs(oldValue) * _deadBand;
                return IsFloatingPointValueDifferent(newTimestamp, diff, deadBand);
            }
            // Compared by their serialized bytes rather than by Equals.
            if (oldResult.Parameter.DataType == 0x2011) {
                var oldValue = ObjectToByteArray(oldResult.Value);
                var newValue = ObjectToByteArray(newResult.Value);
                var valueDifferent = !ByteArrayCompare(oldValue, newValue);
                return valueDifferent;
            }
            // Other types fall back to value equality.
            return !newResult.Value.Equals(oldResult.Value);
        }

        private bool IsFloatingPointValueDifferent(DateTime newTimestamp, double diff, double deadBand) {
            if (diff > deadBand) {
                return true;
            }
            // LastRefreshTimeStamp moves only when a result is stored, so a value that keeps
            // drifting within the band is stored again once the elapsed time reaches five seconds.
            TimeSpan elapsedTime = newTimestamp - LastRefreshTimeStamp;
            return elapsedTime.TotalSeconds >= ValueDifferenceThresholdTimeInSeconds;
        }

        public static byte[] ObjectToByteArray(object obj) {
            var binaryFormatter = new BinaryFormatter();
            using (var memoryStream = new MemoryStream()) {
                binaryFormatter.Serialize(memoryStream, obj);
                return memoryStream.ToArray();
            }
        }

        private static bool ByteArrayCompare(byte[] a1, byte[] a2) {
            // Checking the length first keeps the loop's index in range for both arrays.
            if (a1.Length != a2.Length) {
                return false;
            }
            for (int i = 0; i < a1.Length; i++) {
                if (a1[i] != a2[i]) {
                    return false;
                }
            }
            return true;
        }

        void IManagedEntry.SetHandle(uint handle) {
            Handle = handle;
        }
        public void SetWriteFlag(bool value) {
            WriteFlag = value;
        }
        public override string ToString() {
            // Invariant culture keeps the numeric handles formatted the same on every system
            // locale.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2})", HandleChannel,
                Parameter, Handle);
        }
    }
}

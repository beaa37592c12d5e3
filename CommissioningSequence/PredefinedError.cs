namespace CommissioningSequence
{
    /// <summary>Error object of a failed step or of a step's internal result.</summary>
    public enum PredefinedError
    {
        CanceledByUser,
        CommunicationFault,
        DeviceFault,
        DeviceNotInRightState,
        FileUploadFailed,
        InitialGainToLow,
        InternalFault,
        MeasurementFailed,
        NotSupportedByFirmware,
        OscilloscopeInUse,
        OscilloscopeStartTriggerMissed,
        ParameterChangeNotAllowed,
        ParameterFittingNotSuccessful,
        ParameterLimitReached,
        ParameterNotVerifiable,
        UnknownVariable
    }
}

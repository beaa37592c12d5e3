using Engineering.ComponentModel.FunctionStrategies;

namespace Lanrovel.Engineering.DeviceDrivePlc.Strategies.FunctionExtensions
{
    /// <summary>The function strategies of the DrivePLC family: the repository holds none.</summary>
    public class FunctionStrategyFactoryDrivePLC : FamilyFunctionStrategyFactory
    {
    }
}

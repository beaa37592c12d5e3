/*
 * Resets a device error on the 8400 by writing the byte value 1 to the code parameter looked up
 * with 2 and 19. Every outcome is reported as a bool rather than thrown. GetAxis always answers 1,
 * and ResetError does not use its axis argument.
 */
using Lanrovel.Engineering.Device.Contracts.FunctionStrategies;
using Lanrovel.Model.Device;
using System;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using ITracing = Lanrovel.Engineering.SystemManager.ITracing;
using SystemManager = Lanrovel.Engineering.SystemManager;

namespace Lanrovel.Engineering.Device8400.Strategies.FunctionStrategies
{
    internal class ResetErrorStrategy : IResetErrorFunctionStrategy
    {
        private readonly ITracing _tracing;

        public object Context { get; set; }
        
        public ResetErrorStrategy()
        {
            _tracing = SystemManager.GetTracing(this);
        }

        public int GetAxis(IDevice device)
        {
            // no option in device help file requested this!!! 
            return 1;
        }

        public bool ResetError(IDevice device, int axis)
        {
            var parameterManager = SystemManager.GetService<ICodeParameterManager>();

            try
            {
                // The service is fetched outside the try, so only lookup, write and result
                // handling are covered by the catch below.
                var parameter = parameterManager.GetCodeParameter(device, 2, 19);
                
                if (parameter == null)
                {
                    // A missing parameter yields false without writing any trace entry.
                    return false;
                }

                var value = parameterManager.CreateParameterValue(parameter, null, (byte)1);
                var result = parameterManager.Write(value);                
                
                // A write that reports an error is traced with the error text and turned into
                // false.
                if (result.HasError)
                {
                    _tracing.Error(result.Error.ToString());
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception from lookup or write is traced and mapped to false, so callers
                // never see it.
                _tracing.Exception("Reset error failed", e);
                return false;
            }
        }
    }
}

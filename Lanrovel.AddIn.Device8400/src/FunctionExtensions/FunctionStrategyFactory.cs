/*
 * Creates the function strategy object for a context, usually a device, according to the requested
 * strategy interface. A logbook request for a device whose description type code starts with
 * either of two fixed prefixes gets the baseline logbook extension. Any other request is served
 * only if the injected predicate accepts the context, and yields null otherwise. The description
 * manager is fetched once, at construction, and both prefix checks use it.
 */
using Lanrovel.Gui.FunctionExtensions;
using Lanrovel.Gui.DataTransfer;
using Engineering.ComponentModel.FunctionStrategies;
using Lanrovel.Engineering.Device.Contracts.Services;
using static Lanrovel.Engineering.SystemManager;
using System;
using Lanrovel.Model.Device;
using Lanrovel.Engineering.ServiceDataUpload.Contracts.FunctionExtensions;

namespace Lanrovel.AddIn.Device8400.FunctionExtensions
{
    internal class FunctionStrategyFactory : IFunctionStrategyFactory
    {
        /// <summary>
        /// Decides whether a context belongs to this add-in; the export extension also receives it.
        /// </summary>
        readonly Func<object, bool> isMatchingDeviceType;
        public FunctionStrategyFactory(Func<object, bool> isMatchingDeviceType)
        {
            this.isMatchingDeviceType = isMatchingDeviceType;
            // Resolved once here, so the description service must already be registered when the
            // factory is built.
            DescriptionManager = GetService<IDescriptionManager>();
        }

        public TStrategyType GetFunctionStrategy<TStrategyType>(object context)
            where TStrategyType : class, IFunctionStrategy
        {
            // Stays null when the context is rejected or the requested type is none of the four
            // handled below, so callers must check for null.
            TStrategyType strategy = default(TStrategyType);

            // Checked before the predicate, so a prefix-matched device gets the baseline logbook
            // even if the predicate would also accept it. Other strategy types for such a device
            // fall through to the checks below.
            if( Is8400Baseline( context ) || Is8400Motec(context) ) {
                if( typeof(TStrategyType) == typeof(ILogbookFunctionExtension) ) {
                    return new LogbookFunctionExtension8400Baseline() { Context = context } as TStrategyType;
                }
            }

            if (isMatchingDeviceType(context))
            {
                if (typeof(TStrategyType) == typeof(ILogbookFunctionExtension))
                {
                    strategy = new LogbookFunctionExtension8400() { Context = context } as TStrategyType;
                }
                else if (typeof(TStrategyType) == typeof(IExportDataFunctionExtension))
                {
                    strategy = new Export.ExportDataFunctionExtension( isMatchingDeviceType ) { Context = context } as TStrategyType;
                }
                else if (typeof(TStrategyType) == typeof(IImportDataFunctionExtension))
                {
                    strategy = new ImportDataFunctionExtension() { Context = context } as TStrategyType;
                }
                else if (typeof(TStrategyType) == typeof(IDeviceApplicationUpload))
                {
                    // The context is cast, not converted with as, so a context that is not a
                    // device throws here.
                    strategy = new DeviceApplicationUpload() { Context = (IDevice)context } as TStrategyType;
                }
            }

            return strategy;
        }

        private IDescriptionManager DescriptionManager { get; }

        /// <summary>
        /// True only when the context is a device with a description whose non-empty encoded type
        /// starts with the prefix, ignoring case. Any missing step returns false.
        /// </summary>
        private bool Is8400Baseline(object context)
        {
            IDevice device = context as IDevice;
            if( device == null ) {
                return false;
            }

            IDeviceDescription description = DescriptionManager.GetDescription( device );
            if( description == null ) {
                return false;
            }

            string encodedType = description.Identity.EncodedType;
            if( string.IsNullOrEmpty( encodedType ) ) {
                return false;
            }
            return encodedType.StartsWith( "E84AFGB", StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Uses the same chain as Is8400Baseline, with a different prefix.
        /// </summary>
        private bool Is8400Motec(object context) {
            IDevice device = context as IDevice;
            if( device == null ) {
                return false;
            }

            IDeviceDescription description = DescriptionManager.GetDescription( device );
            if( description == null ) {
                return false;
            }

            string encodedType = description.Identity.EncodedType;
            if( string.IsNullOrEmpty( encodedType ) ) {
                return false;
            }
            return encodedType.StartsWith( "E84DFGV", StringComparison.OrdinalIgnoreCase );
        }
    }
}

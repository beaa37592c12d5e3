/*
 * Registers AddInManager as the IAddInManager service and hands the add-in registering action to
 * its base module.
 */
using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;

namespace Lanrovel.Implementations.AddInManagement
{
    /// <summary>Registers the add-in manager, which the start-up fills with its add-ins.</summary>
    public class AddInManagerModule : ManagerModule<IAddInManager>
    {
        /// <summary>
        /// The action goes to the base constructor unchanged; this class stores no copy of it.
        /// </summary>
        public AddInManagerModule(Action<IAddInManager> registerAddIns)
            : base(registerAddIns)
        {
        }

        public override void AddServices(EngineeringServicesContainer services)
        {
            services.Add<IAddInManager, AddInManager>();
        }
    }
}

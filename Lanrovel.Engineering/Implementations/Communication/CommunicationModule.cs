using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Services;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>
    /// The module of the communication: registers the adapter pool and the communication service;
    /// on initialization the application's action registers its adapters in the pool.
    /// </summary>
    public class CommunicationModule : ManagerModule<ICommunicationAdapterPool>
    {
        public CommunicationModule(Action<ICommunicationAdapterPool> registerCommunicationAdapters)
            : base(registerCommunicationAdapters)
        {
        }

        public override void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ICommunicationAdapterPool, CommunicationAdapterPool>()
                .Add<ICommunication, CommunicationService>();
        }
    }
}

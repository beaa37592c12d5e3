using System;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Services;

namespace Lanrovel.Implementations.Communication
{
    /// <summary>
    /// The module of the communication: registers the adapter pool and the communication service;
    /// on initialization the application's action registers its adapters in the pool.
    /// </summary>
    public class CommunicationModule : IEngineeringModule
    {
        private readonly Action<ICommunicationAdapterPool> registerCommunicationAdapters;

        public CommunicationModule(Action<ICommunicationAdapterPool> registerCommunicationAdapters)
        {
            this.registerCommunicationAdapters = registerCommunicationAdapters;
        }

        public void AddServices(EngineeringServicesContainer services)
        {
            services.Add<ICommunicationAdapterPool, CommunicationAdapterPool>()
                .Add<ICommunication, CommunicationService>();
        }

        public void Initialize()
        {
            this.registerCommunicationAdapters?.Invoke(SystemManager.GetService<ICommunicationAdapterPool>());
        }
    }
}

using System;
using System.Windows;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Services;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>The Maintenance Tool: starts the engineering system, then shows the main window; when it closes, the communication adapters are shut down.</summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            new MaintenanceToolStartUp().InitializeSystem(app);
            app.Run(new MainWindow());

            // The adapters close their channels, the simulation adapter its driver, whose thread would
            // keep the process alive.
            SystemManager.GetService<ICommunicationAdapterPool>().ShutDown();
        }
    }
}

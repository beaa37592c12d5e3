using System;
using System.Windows;

namespace Lanrovel.MaintenanceTool
{
    /// <summary>The Maintenance Tool: starts the engineering system, then shows the main window.</summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            new MaintenanceToolStartUp().InitializeSystem(app);
            app.Run(new MainWindow());
        }
    }
}

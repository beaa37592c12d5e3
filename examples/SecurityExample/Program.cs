/*
 * Builds the engineering system with the security module, serves the drive of Devices.txt through
 * an LD2 device, connects at a fixed address and shows SecuritySettingsControl for it in a window.
 * The LD2 device is disposed only after Application.Run returns, so it keeps serving for as long
 * as the window is open. It returns 1 when no device answers.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EngineeringDevice.Tests;
using Lanrovel.Adapters.Communication.Ld2;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.ConnectionManager.Contracts.Services;
using Lanrovel.Engineering.Security.Gui;
using Lanrovel.Engineering.Security.Implementations;
using Lanrovel.Implementations.ApplicationController;
using Lanrovel.Implementations.ApplicationLogic;
using Lanrovel.Implementations.Communication;
using Lanrovel.Implementations.ConnectionManager;
using Lanrovel.Implementations.Device;
using Lanrovel.Implementations.Navigator;
using Lanrovel.Implementations.Parameter;
using Lanrovel.Implementations.ParameterStateManager;
using Lanrovel.Implementations.ProjectManager;
using Lanrovel.Model.Device;

namespace SecurityExample
{
    /// <summary>
    /// Starts the engineering system with the security module, the LD2 server with the drive of
    /// Devices.txt, and shows the drive's security panel until its window is closed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            // DeviceModule gets null here, so no device strategies are added at this point.
            SystemManager.Initialize(null)
                .Add(new ApplicationControllerModule())
                .Add(new ApplicationLogicModule())
                .Add(new CommunicationModule(pool => pool.Register(new CommunicationAdapterLd2())))
                .Add(new ConnectionManagerModule())
                .Add(new DeviceModule(null))
                .Add(new NavigatorModule())
                .Add(new ParameterModule())
                .Add(new ParameterStateManagerModule())
                .Add(new ProjectManagerModule())
                .Add(new SecurityModule())
                .InitializeModules();
            using (var server = new Ld2Device(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Devices.txt"))))
            {
                const string address = "10.0.0.8.1.1:1";
                IDevice device = server.Connect(address);
                if (device == null)
                {
                    Console.WriteLine("No device at " + address);
                    return 1;
                }

                // The credentials go on the connection before the panel is initialized, so they
                // are set before the panel works with the device.
                SystemManager.GetService<IConnectionManager>().GetConnection(device).Credentials = new Credentials("Service", "Secret123");
                var panel = new SecuritySettingsControl { Dock = DockStyle.Fill };
                panel.Initialize(device);
                // The form's client area takes the panel's size before docking makes the panel
                // fill the form.
                var form = new Form { Text = "i500 security", ClientSize = panel.Size };
                form.Controls.Add(panel);
                // OnShowControl and OnHideControl are paired with the form's own shown and closing
                // events.
                form.Shown += (sender, e) => panel.OnShowControl();
                form.FormClosing += (sender, e) => panel.OnHideControl();
                Application.Run(form);
            }

            return 0;
        }
    }
}

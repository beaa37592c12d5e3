using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Communication.Contracts.Services;
using Lanrovel.Engineering.Customization.Contracts.Services;
using Lanrovel.Engineering.Customization.Lanrovel;
using Lanrovel.OSLoader.Properties;
using OSLExe;

namespace Lanrovel.OSLoader
{
    /// <summary>
    /// The start of the Firmware Loader: with arguments a batch run whose result is the exit code,
    /// without them the wizard window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            SystemManager.RegisterInstance<ICustomization>(new Customization("Lanrovel " + Resources.Main_Title));
            FirmwareLoaderStartUp.LogFile = new OldStyleLogFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Lanrovel", "Logs", "FirmwareLoader"), 500, false);
            var startUp = new FirmwareLoaderStartUp();
            try
            {
                if (args.Length > 0)
                {
                    startUp.InitializeSystem(null);
                    return BatchRun.Run(new[] { Environment.GetCommandLineArgs()[0] }.Concat(args).ToArray());
                }

                Application.EnableVisualStyles();
                var main = new Main();
                startUp.InitializeSystem(main);
                Application.Run(main);
                return 0;
            }
            finally
            {
                // The adapters close their channels and end the channels' streams, also where another
                // program still holds a channel open, so the program can end.
                SystemManager.GetService<ICommunicationAdapterPool>().ShutDown();
            }
        }
    }
}

/*
 * Starts the application: the engineering system is set up first, then the command-line arguments
 * pick one of three paths. "-Dump" writes an RFID transponder's contents to a file. "-script" runs
 * a script and uses its result as the exit code. Anything else opens the Windows Forms main
 * window. While the window runs, unhandled exceptions from any thread go through one locked
 * handler that writes a report file and shows it in a modal dialog.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Lanrovel.Adapters.Communication.Rfid.Elatec;
using Lanrovel.Engineering;
using Lanrovel.Engineering.Customization.Contracts.Services;
using Lanrovel.Engineering.Customization.Lanrovel;
using Lanrovel.Engineering.GuiSupport.Implementations;
using Lanrovel.SmartMotor.ScriptEngine;
using Lanrovel.SmartMotor.Model;

namespace Lanrovel.SmartMotor
{
  internal static class Program
  {
    /// <summary>
    /// Set by InitializeEngineeringSystem before any arguments are handled, then passed to MainForm
    /// and used by WriteUnhandledException to find the report directory.
    /// </summary>
    private static ICustomization customization;
    /// <summary>
    /// Shared lock object, so that failures arriving together from several threads show their
    /// dialogs one after another.
    /// </summary>
    private static string UnhandledExceptionLock = "UnhandledExceptionLock";

    [STAThread]
    private static int Main(string[] args)
    {
      // Runs before the argument checks, so the dump, script and GUI paths all start with the
      // system already set up.
      InitializeEngineeringSystem();

      // check command line arguments
      try
      {
        // Called with no arguments, args[0] throws and the outer catch prints the message, so
        // startup falls through to the GUI. "-Dump" is matched case-sensitively, while "-script"
        // ignores case.
        if (args[0] == "-Dump")
        {
          // call with
          // LanrovelSmartMotor.exe -Dump 'filename'
          Dump(args[1]);
          return 0;
        }
        
        if (string.Compare(args[0], "-script", StringComparison.InvariantCultureIgnoreCase) == 0)
        {
          try
          {
            var script = new Script(args[1]);
            // An error while loading or running the script returns -1 without opening the GUI.
            return script.Execute();
          }
          catch (Exception exception)
          {
            Console.WriteLine(exception.Message);
            return -1;
          }
        }
      }
      catch (Exception exception)
      {
        Console.WriteLine(exception.Message);
      }

      Application.ThreadException += Application_ThreadException;
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      // CatchException sends exceptions on Windows Forms threads to Application_ThreadException
      // instead of letting them end the process.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // The full argument array is passed on, including arguments not recognized above.
      Application.Run(new MainForm(customization, args));
      return 0;
    }

    private static void InitializeEngineeringSystem()
    {
      customization = new Customization("Lanrovel Smart Motor");
      SystemManager.RegisterInstance(customization);
            
      SystemManager.Initialize(null)
                   .Add(new GuiSupportModule());
      SystemManager.Startup();
    }

    private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
      HandleUnhandledException(e.Exception);
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      HandleUnhandledException(e.ExceptionObject as Exception);
    }

    private static void HandleUnhandledException(Exception exception)
    {
      lock (UnhandledExceptionLock)
      {
        // Only one Exception is displayed at once
        try
        {
          ShowUnhandledException(exception);
        }
        catch (Exception)
        {
          // Ignore Exception while Exception handling to avoid infinite recursion
        }
      }
    }

    /// <summary>
    /// Writes an unhandled exception into ApplicationData
    /// </summary>
    /// <returns>fileName</returns>
    private static string WriteUnhandledException(Exception exception)
    {
      if (exception is ThreadAbortException)
      {
        return null;
      }

      // UnhandledException log in Customization ApplicationData
      // If customization is not initialized yet use ApplicationData
      string directory = customization?.CustomizedFolder?.ApplicationDirectory?.FullName;
      if (directory == null)
      {
        directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      }

      var dateTime = DateTime.Now;
      // The parts are not zero-padded, so 9:05:07 gives "_9-5-7" in the time portion. Two failures
      // in the same second get the same name.
      string fileName = string.Format(CultureInfo.InvariantCulture,
                                      @"UnhandledException_{0}-{1}-{2}_{3}-{4}-{5}.txt",
                                      dateTime.Year, dateTime.Month, dateTime.Day,
                                      dateTime.Hour, dateTime.Minute, dateTime.Second);

      string fullFileName = Path.Combine(directory, fileName);
      // This StreamWriter constructor overwrites an existing file with the same name.
      var writer = new StreamWriter(fullFileName);

      try
      {
        WriteExceptionInfo(writer, exception);
      }
      finally
      {
        writer.Close();
      }
      return fullFileName;
    }

    private static void WriteExceptionInfo(TextWriter writer, Exception exception)
    {
      writer.WriteLine(@"Type of Exception:");
      writer.WriteLine(exception.GetType().FullName);
      writer.WriteLine();
      writer.WriteLine(@"-----------------------------------------");
      writer.WriteLine(@"Message:");
      writer.WriteLine(exception.Message);
      writer.WriteLine();
      writer.WriteLine(@"-----------------------------------------");
      writer.WriteLine(@"Source:");
      writer.WriteLine(exception.Source);
      writer.WriteLine();
      writer.WriteLine(@"-----------------------------------------");
      writer.WriteLine(@"Method:");
      writer.WriteLine(exception.TargetSite);
      writer.WriteLine();
      writer.WriteLine(@"-----------------------------------------");
      writer.WriteLine(@"StackTrace:");
      writer.WriteLine(exception.StackTrace);
      writer.WriteLine();

      // Recursion follows the InnerException chain, writing each level with the same sections
      // under an "InnerException:" header.
      Exception innerException = exception.InnerException;

      if (innerException != null)
      {
        writer.WriteLine(@"-----------------------------------------");
        writer.WriteLine(@"InnerException:");
        writer.WriteLine();
        WriteExceptionInfo(writer, innerException);
      }
    }

    private static void ShowUnhandledException(Exception exception)
    {
      if (exception is ThreadAbortException)
      {
        return;
      }

      string fileName = WriteUnhandledException(exception);

      var form = new UnhandledExceptionForm();
      form.Initialize(exception, fileName);
      // ShowDialog blocks the thread while HandleUnhandledException still holds the lock, so other
      // failing threads wait here.
      form.ShowDialog();
    }

    private static void Dump(string filename)
    {
      // OpenWrite does not truncate, so a shorter dump leaves the old file's trailing bytes in
      // place.
      FileStream stream = File.OpenWrite(filename);

      var rfidCommunication = new RfidCommunication();

      rfidCommunication.Connect();

      // get transponder
      string transponder = null;
      // Polls until FindTransponder returns a non-empty string.
      while (string.IsNullOrEmpty(transponder))
      {
        transponder = rfidCommunication.FindTransponder();
      }
      rfidCommunication.SetPassword(0x1, 0x00554C46);

      // The block variable takes the values 0, 32, 64 and 96, so at most four reads of 31 blocks
      // each. A failed read prints LastError and stops the loop, but chunks already written stay
      // in the file.
      for (ushort block = 0; block <= 96; block += 32)
      {
        byte[] data = rfidCommunication.ReadMultipleBlocks(block, 31);

        if (data == null)
        {
          Console.WriteLine(@"Error {0}", rfidCommunication.LastError);
          break;
        }

        // Each chunk goes through ParameterSetManager.TransformData before its bytes are written.
        ParameterSetManager.TransformData(data);
        stream.Write(data, 0, data.Length);
        Console.WriteLine(@"{0} Bytes read.", data.Length);
      }
      rfidCommunication.Disconnect();
      stream.Close();
    }

    private static FileInfo GetCustomizationFile()
    {
      string dir = Path.GetDirectoryName(typeof(Program).Assembly.CodeBase.Replace("file:///", ""));
      if (dir == null)
      {
        throw new CustomizationException("Directory of executable cannot be evaluated");
      }
      return new FileInfo(Path.Combine(dir, @"Customization\Customization.xml"));
    }
  }
}

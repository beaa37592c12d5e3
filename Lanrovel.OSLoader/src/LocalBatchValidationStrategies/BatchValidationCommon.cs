using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Lanrovel.OSLoader.LocalBatchValidationStrategies
{
	/// <summary>
	/// Class with common methods and definitions for the batch validation.
	/// </summary>
	internal static class BatchValidationCommon
	{
		/// <summary>
		/// The disable type check.
		/// </summary>
		private const string DisableTypeCheck = "DisableTypeCheck";

		/// <summary>
		/// The erase ext. flash.
		/// </summary>
		private const string EraseExternalFlash = "EraseExternalFlash";

		/// <summary>
		/// The allow bootloader update
		/// </summary>
		private const string AllowBootloaderUpdate = "AllowBootloaderUpdate";

		#region public properties

		/// <summary>
		/// The controller use case definition
		/// </summary>
		public const string Controller = "Controller";

		/// <summary>
		/// The skip parameter communication
		/// </summary>
		public const string SkipParameterCommunication = "SkipParameterCommunication";

		/// <summary>
		/// The global non default arguments.
		/// </summary>
		public static Dictionary<string, bool> NonDefaultArguments = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

		#endregion

		#region public methods

		/// <summary>
		/// Parse the command line arguments.
		/// </summary>
		/// <param name="cmdLine">The extracted command line arguments.</param>
		/// <returns>
		/// The command line arguments without the non default arguments.
		/// </returns>
		public static IList<string> CommandLineRaw(string[] cmdLine)
		{
			// Arguments matching one of the known flags, compared case-insensitively, are moved
			// into the shared static dictionary; everything else keeps its order in the returned
			// list.
			List<string> cmdLineClean = new List<string>();

			foreach (string cmdLineEntry in cmdLine)
			{
				if (string.Compare(cmdLineEntry, DisableTypeCheck, System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					// The dictionary is static, so a flag stays set for later calls in one process.
					NonDefaultArguments[cmdLineEntry] = true;
				}
				else if (string.Compare(cmdLineEntry, EraseExternalFlash, System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					NonDefaultArguments[cmdLineEntry] = true;
				}
				else if (string.Compare(cmdLineEntry, Controller, System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					NonDefaultArguments[cmdLineEntry] = true;
				}
				else if (string.Compare(cmdLineEntry, AllowBootloaderUpdate, System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					NonDefaultArguments[cmdLineEntry] = true;
				}
				else if (string.Compare(cmdLineEntry, SkipParameterCommunication, System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					NonDefaultArguments[cmdLineEntry] = true;
				}
				else
				{
					cmdLineClean.Add(cmdLineEntry);
				}
			}

			return cmdLineClean;
		}

		/// <summary>
		/// Handle special arguments which are not handled in special way.
		/// </summary>
		/// <param name="args">The args.</param>
		/// <returns>The error code.</returns>
		public static int HandleSpecialComands(IList<string> args)
		{
			// Fewer than three entries means there is no third argument to inspect, so this counts
			// as a failed validation rather than a help request.
			if (args == null || args.Count < 3)
			{
				return 2;
			}

			// Leading and trailing slashes and dashes are trimmed, so "/?", "-help" and "--HELP"
			// all ask for help.
			if (string.Compare(args[2].Trim('/', '-'), "?", System.StringComparison.OrdinalIgnoreCase) == 0 ||
				string.Compare(args[2].Trim('/', '-'), "help", System.StringComparison.OrdinalIgnoreCase) == 0)
			{
				return 1;
			}
			else
			{
				return 2;
			}
		}

		/// <summary>
		/// Helper to check, if the given string has a valid ip format.
		/// The correct format is ddd.ddd.ddd.ddd with d {0-9}.
		/// </summary>
		/// <param name="ipAddressToCheck">The ip address to check.</param>
		/// <returns>True, if the ringt format. False otherwise.</returns>
		public static bool IsValidIp(string ipAddressToCheck)
		{
			string expIp = "^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";

			Regex regIp = new Regex(expIp);

			// Null or empty input is rejected before the regex runs.
			if (string.IsNullOrEmpty(ipAddressToCheck))
			{
				return false;
			}

			return regIp.IsMatch(ipAddressToCheck);
		}
		#endregion
	}
}

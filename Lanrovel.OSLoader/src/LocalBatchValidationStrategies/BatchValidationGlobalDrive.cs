using System;
using System.Collections.Generic;
using System.Globalization;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;

using static Lanrovel.OSLoader.LocalBatchValidationStrategies.BatchValidationCommon;

namespace Lanrovel.OSLoader.LocalBatchValidationStrategies
{
	using System.Collections.Generic;

	using Engineering.Communication.Contracts.Model;
	using Engineering.Firmware.Contracts.Strategies;

	/// <summary>
	/// Validator for the serial download path. Positions 0 and 1 are not read; position 2 is the
	/// lfw file, then the communication define, the two baud rates and the log file.
	/// </summary>
	public class BatchValidationGlobalDrive : ICommandLineParser
	{
		#region public properties

		/// <summary>
		/// Gets the credentials.
		/// </summary>
		/// <value>
		/// The credentials.
		/// </value>
		public Credentials Credentials => null;

		#endregion

		#region public methods

		/// <summary>
		/// Extracts the command lines arguments for the current strategy
		/// </summary>
		/// <param name="args">Command line arguments</param>
		/// <returns>
		/// Validation result to continue of quit startup
		/// <c>0</c> - when validation method successful completed
		/// <c>1</c> - when the first command line argument indicate a specific data IO action like read control type or supported files for the specific firmware strategy
		/// <c>2</c> - when validation method fail to retrieve the required command line arguments
		/// </returns>
		public int RunValidation(string[] args)
		{
			if (args == null)
			{
				return 2;
			}

			// get command line arguments for the Validation
			IList<string> cmdLine = BatchValidationCommon.CommandLineRaw(args);
			// The parser shares the static dictionary itself rather than a copy, so flags seen by
			// any validator show up here.
			this.NonDefaultArguments = BatchValidationCommon.NonDefaultArguments;

			// With exactly three arguments the third is only checked as a help request, so a real
			// download needs at least four.
			if (cmdLine.Count < 3)
			{
				return 2;
			}

			// handle special arguments: get Version and help can only occur as 3rd argument
			if (cmdLine.Count == 3)
			{
				return BatchValidationCommon.HandleSpecialComands(cmdLine);
			}

			// Parse command line arguments
			this.ResultFile = null;

			// Indexes past 6 are ignored. Missing trailing positions leave the baud rates at 0 and
			// LogFile unset.
			for (int i = 2; i < cmdLine.Count; i++)
			{
				switch (i)
				{
					case 2:
						this.LfwFile = cmdLine[2];
						break;
					case 3:
						this.CommunicationDefine = cmdLine[3];
						if (string.IsNullOrEmpty(this.CommunicationDefine))
						{
							return 2;
						}

						break;
					case 4:
						try
						{
							// A non-numeric value returns 2. A value outside the Int32 range
							// throws OverflowException, which is not caught here.
							this.BaudRateBootstrap = Convert.ToInt32(cmdLine[4], CultureInfo.InvariantCulture);
						}
						catch (FormatException)
						{
							return 2;
						}

						break;
					case 5:
						try
						{
							this.BaudRateTransfer = Convert.ToInt32(cmdLine[5], CultureInfo.InvariantCulture);
						}
						catch (FormatException)
						{
							return 2;
						}

						break;
					case 6:
						this.LogFile = cmdLine[6];
						break;
					default:
						break;
				}
			}

			return 0;
		}
		#endregion

		#region ICommandLineParser

		/// <summary>
		/// Gets the type of the communication.
		/// </summary>
		/// <value>
		/// The type of the communication.
		/// </value>
		public string CommunicationType => "ComPort";

		/// <summary>
		/// Gets or sets the lfw file.
		/// </summary>
		/// <value>
		/// The lfw file.
		/// </value>
		public string LfwFile { get; set; }

		/// <summary>
		/// Gets or sets the communication define.
		/// </summary>
		/// <value>
		/// The communication define.
		/// </value>
		public string CommunicationDefine { get; set; }

		/// <summary>
		/// Gets or sets the baud rate bootstrap.
		/// </summary>
		/// <value>
		/// The baud rate bootstrap.
		/// </value>
		public int BaudRateBootstrap { get; set; }

		/// <summary>
		/// Gets or sets the baud rate transfer.
		/// </summary>
		/// <value>
		/// The baud rate transfer.
		/// </value>
		public int BaudRateTransfer { get; set; }

		/// <summary>
		/// Gets or sets the FTP user.
		/// </summary>
		/// <value>
		/// The FTP user.
		/// </value>
		public string FtpUser { get; set; }

		/// <summary>
		/// Gets or sets the FTP password.
		/// </summary>
		/// <value>
		/// The FTP password.
		/// </value>
		public string FtpPassword { get; set; }

		/// <summary>
		/// Gets or sets the name of the log file.
		/// </summary>
		/// <value>
		/// The name of the log file.
		/// </value>
		public string LogFile { get; set; }

		/// <summary>
		/// Gets or sets the name of the result file.
		/// </summary>
		/// <value>
		/// The name of the result file.
		/// </value>
		public string ResultFile { get; set; }

		/// <summary>
		/// Gets the non default arguments.
		/// </summary>
		/// <value>
		/// The non default arguments.
		/// </value>
		public IDictionary<string, bool> NonDefaultArguments { get; set; }

		/// <summary>
		/// Gets the reset timeout.
		/// </summary>
		/// <value>
		/// The reset timeout.
		/// </value>
		public int ResetTimeout => -1;

		/// <summary>
		/// Gets the additional int data.
		/// </summary>
		/// <value>
		/// The additional int data.
		/// </value>
		public Lanrovel.Engineering.ReadOnlyCollection<int> AdditionalIntData => null;

		/// <summary>
		/// Gets the additional string data.
		/// </summary>
		/// <value>
		/// The additional string data.
		/// </value>
		public Lanrovel.Engineering.ReadOnlyCollection<string> AdditionalStringData => null;
		#endregion
	}
}

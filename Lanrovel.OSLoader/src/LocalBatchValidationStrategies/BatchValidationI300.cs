using System;
using System.Collections.Generic;
using System.Globalization;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using Lanrovel.OSLoader.Contracts;

using static Lanrovel.OSLoader.LocalBatchValidationStrategies.BatchValidationCommon;

namespace Lanrovel.OSLoader.LocalBatchValidationStrategies
{
	using System.Collections.Generic;
	using Engineering.Communication.Contracts.Model;
	using Engineering.Firmware.Contracts.Strategies;

	/// <summary>
	/// Validator that picks FTP when the communication define is an IP address and the diagnosis
	/// adapter otherwise. Positions 4 and 5 mean user and password for FTP, or the two baud rates
	/// for the adapter.
	/// </summary>
	public class BatchValidationI300 : ICommandLineParser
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
		/// <c>3</c> - communication not possible
		/// </returns>
		public int RunValidation(string[] args)
		{
			if (args == null)
			{
				return 2;
			}

			// get command line arguments for the Validation
			IList<string> cmdLine = BatchValidationCommon.CommandLineRaw(args);
			this.NonDefaultArguments = BatchValidationCommon.NonDefaultArguments;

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
			this.CommunicationType = string.Empty;
			this.additionalIntData = new List<int>();
			// With exactly seven arguments, where position 7 is left out, 255 stands in the
			// additional int data for its value.
			if (cmdLine.Count == 7)
			{
				this.additionalIntData.Add(255);
			}

			// Positions 7 to 9 each append one integer to the additional int data, so the list
			// holds at most four values.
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

						// Any define that is not a valid IP, for example "COM3" or "USB", is
						// treated as the diagnosis adapter.
						this.CommunicationType = BatchValidationCommon.IsValidIp(this.CommunicationDefine) ? "FTP" : "DiagnosisAdapter";
						break;
					case 4:
						// CommunicationType has always been set by the case for index 3 by this
						// point, so the default branch cannot be reached through this loop.
						switch (this.CommunicationType)
						{
							case "FTP":
								try
								{
									this.FtpUser = cmdLine[4];
									if (string.IsNullOrEmpty(this.FtpUser))
									{
										return 2;
									}
								}
								catch (FormatException)
								{
									return 2;
								}

								break;
							case "DiagnosisAdapter":
								try
								{
									this.BaudRateBootstrap = Convert.ToInt32(cmdLine[4], CultureInfo.InvariantCulture);
								}
								catch (FormatException)
								{
									return 2;
								}

								break;
							default:
								return 2;
						}

						break;
					case 5:
						switch (this.CommunicationType)
						{
							case "FTP":
								try
								{
									this.FtpPassword = cmdLine[5];
									if (string.IsNullOrEmpty(this.FtpPassword))
									{
										return 2;
									}
								}
								catch (FormatException)
								{
									return 2;
								}

								break;
							case "DiagnosisAdapter":
								try
								{
									this.BaudRateTransfer = Convert.ToInt32(cmdLine[5], CultureInfo.InvariantCulture);
								}
								catch (FormatException)
								{
									return 2;
								}

								break;
							default:
								return 2;
						}

						break;
					case 6:
						this.LogFile = cmdLine[6];
						break;
					case 7:
						try
						{
							this.additionalIntData.Add(Convert.ToInt32(cmdLine[7], CultureInfo.InvariantCulture));
						}
						catch (FormatException)
						{
							return 2;
						}

						break;
					case 8:
						try
						{
							this.additionalIntData.Add(Convert.ToInt32(cmdLine[8], CultureInfo.InvariantCulture));
						}
						catch (FormatException)
						{
							return 2;
						}

						break;
					case 9:
						try
						{
							this.additionalIntData.Add(Convert.ToInt32(cmdLine[9], CultureInfo.InvariantCulture));
						}
						catch (FormatException)
						{
							return 2;
						}

						break;
					default:
						break;
				}
			}

			// The adapter names "USB", "Diagnosis" and "Diag", in any case, return 3 so the caller
			// switches to onboard USB, even though every argument parsed.
			if (this.CommunicationType == "DiagnosisAdapter" && (string.Compare(this.CommunicationDefine, "USB", System.StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(this.CommunicationDefine, "Diagnosis", System.StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(this.CommunicationDefine, "Diag", System.StringComparison.OrdinalIgnoreCase) == 0))
			{
				// Switch point of communication to onborad USB
				return 3;
			}

			return 0;
		}
		#endregion

		#region ICommandLineParser

		/// <summary>
		/// Gets or sets the type of the communication.
		/// </summary>
		/// <value>
		/// The type of the communication.
		/// </value>
		public string CommunicationType { get; set; }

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
		public Lanrovel.Engineering.ReadOnlyCollection<int> AdditionalIntData => this.additionalIntData == null ? null : new Lanrovel.Engineering.ReadOnlyCollection<int>(this.additionalIntData);

		/// <summary>
		/// Gets the additional string data.
		/// </summary>
		/// <value>
		/// The additional string data.
		/// </value>
		public Lanrovel.Engineering.ReadOnlyCollection<string> AdditionalStringData => null;
		#endregion

		/// <summary>
		/// List of the additional int data's.
		/// </summary>
		private List<int> additionalIntData;
	}
}

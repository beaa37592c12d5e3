using System;
using System.Collections.Generic;
using System.Globalization;
using Lanrovel.Engineering.Communication.Contracts.Model;
using Lanrovel.Engineering.Firmware.Contracts.Strategies;
using static Lanrovel.OSLoader.LocalBatchValidationStrategies.BatchValidationCommon;

namespace Lanrovel.OSLoader.LocalBatchValidationStrategies
{
	using System.Collections.Generic;
	using System.Globalization;

	using Engineering.Communication.Contracts.Model;
	using Engineering.Firmware.Contracts.Strategies;

	/// <summary>
	/// Validator for SFTP, OPC UA, the controller modes and removable media. It succeeds only if
	/// one of those layouts also ends up setting a log file.
	/// </summary>
	public class BatchValidationI900 : ICommandLineParser
	{
		#region ICommandLineParser

		/// <summary>
		/// Gets the type of the communication.
		/// </summary>
		/// <value>
		/// The type of the communication.
		/// </value>
		public string CommunicationType { get; private set; }

		/// <summary>
		/// Gets the lfw file.
		/// </summary>
		/// <value>
		/// The lfw file.
		/// </value>
		public string LfwFile { get; private set; }

		/// <summary>
		/// Gets the communication define.
		/// </summary>
		/// <value>
		/// The communication define.
		/// </value>
		public string CommunicationDefine { get; private set; }

		/// <summary>
		/// Gets the baud rate bootstrap.
		/// </summary>
		/// <value>
		/// The baud rate bootstrap.
		/// </value>
		public int BaudRateBootstrap => 0;

		/// <summary>
		/// Gets the baud rate transfer.
		/// </summary>
		/// <value>
		/// The baud rate transfer.
		/// </value>
		public int BaudRateTransfer => 0;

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
		/// Gets the name of the log file.
		/// </summary>
		/// <value>
		/// The name of the log file.
		/// </value>
		public string LogFile { get; private set; }

		/// <summary>
		/// Gets the name of the result file.
		/// </summary>
		/// <value>
		/// The name of the result file.
		/// </value>
		public string ResultFile { get; private set; }

		/// <summary>
		/// Gets the non default arguments.
		/// </summary>
		/// <value>
		/// The non default arguments.
		/// </value>
		public IDictionary<string, bool> NonDefaultArguments { get; private set; }

		/// <summary>
		/// Gets or sets the reset timeout.
		/// </summary>
		/// <value>
		/// The reset timeout.
		/// </value>
		public int ResetTimeout { get; set; }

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

		#region public properties

		/// <summary>
		/// Gets or sets the credentials.
		/// </summary>
		/// <value>
		/// The credentials.
		/// </value>
		public Credentials Credentials { get; set; }

		/// <summary>
		/// Gets or sets the credentials user.
		/// </summary>
		/// <value>
		/// The credentials user.
		/// </value>
		private string CredentialsUser { get; set; }

		#endregion

		/// <summary>
		/// The target dir request via the SOLTANO.
		/// </summary>
		private const string TargetDirDefine = "TargetDir=";

		/// <summary>
		/// The SFTP user name.
		/// </summary>
		private const string SftpUser = "sftp";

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

			// check whether the call comes from the C500 batch file
			string batchCall = args[1].TrimStart('/', '-').ToLower();

			// Parse command line arguments
			this.ResultFile = null;
			this.CommunicationType = string.Empty;
			// These defaults hold unless later arguments override them: SFTP user "sftp" and a
			// reset timeout of 120.
			this.FtpUser = SftpUser;
			this.ResetTimeout = 120;
			bool logFileDefined = false;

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

						// Unterscheidung der Kommunikationsart
						if (BatchValidationCommon.IsValidIp(this.CommunicationDefine))
						{
							// SFTP
							if (batchCall == "c500batch")
							{
								// no SFTP communict on c500 batch files
								// OPCUA to selectable as additional possibility
								this.CommunicationType = "OPCUA";
							}
							else
							{
								// The Controller flag, if present, was taken out of the arguments
								// by CommandLineRaw and is only seen through NonDefaultArguments.
								this.CommunicationType = this.NonDefaultArguments.ContainsKey(BatchValidationCommon.Controller) ? "Controller" : "SFTP";
							}
						}
						else if (this.CommunicationDefine.StartsWith(TargetDirDefine, System.StringComparison.OrdinalIgnoreCase))
						{
							// Datentraeger
							this.CommunicationDefine = this.CommunicationDefine.Substring(TargetDirDefine.Length);
							this.CommunicationType = "RemovableDataMedia";
						}
						else
						{
							return 2;
						}

						break;
					case 4:
						switch (this.CommunicationType)
						{
							case "Controller":
								// In controller mode the argument count picks the layout: 7 means
								// FTP user, password and log file, 5 means SFTP with a log file,
								// and anything else fails.
								if (cmdLine.Count == 7)
								{
									// Steuergeraet mit FTP
									this.CommunicationType = "Controller_FTP";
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
								}
								else if (cmdLine.Count == 5)
								{
									// Steuergeraet SFTP
									this.CommunicationType = "Controller_SFTP";
									this.LogFile = cmdLine[4];
									logFileDefined = true;
								}
								else
								{
									return 2;
								}

								break;
							case "SFTP":
							case "RemovableDataMedia":
								this.LogFile = cmdLine[4];
								logFileDefined = true;
								break;
							case "OPCUA":
								this.LogFile = cmdLine[4];
								// With OPC UA the log file is enough on its own only when nothing
								// follows; otherwise the credentials at positions 5 and 6 have to
								// finish the layout.
								if (cmdLine.Count == 5)
								{
									logFileDefined = true;
								}

								break;
							default:
								return 2;
						}

						break;
					case 5:
						switch (this.CommunicationType)
						{
							case "Controller_FTP":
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
							case "SFTP":
								try
								{
									string temp = cmdLine[5];

									// A reset timeout that is not numeric is silently ignored and
									// the 120 default stays.
									if (!string.IsNullOrEmpty(temp) && int.TryParse(temp, NumberStyles.Integer, CultureInfo.InvariantCulture, out int resTimeout))
									{
										this.ResetTimeout = resTimeout;
									}
								}
								catch (System.Exception)
								{
									return 2;
								}

								break;
							case "OPCUA":
								try
								{
									if (!string.IsNullOrEmpty(cmdLine[5]))
									{
										this.CredentialsUser = cmdLine[5];
									}
									else
									{
										// An empty OPC UA user counts as done, but a seventh
										// argument still goes to case 6, which then requires a
										// password.
										logFileDefined = true;
									}
								}
								catch (System.Exception)
								{
									return 2;
								}

								break;
							default:
								return 2;
						}

						break;
					case 6:
						switch (this.CommunicationType)
						{
							case "Controller_FTP":
								this.LogFile = cmdLine[6];
								logFileDefined = true;
								break;
							case "OPCUA":
								try
								{
									string credentialsPassword = cmdLine[6];

									if (!string.IsNullOrEmpty(credentialsPassword))
									{
										// Credentials are built only once the password at position
										// 6 is known; the user may still be null if position 5 was
										// empty.
										this.Credentials = new Credentials(this.CredentialsUser, credentialsPassword);
										logFileDefined = true;
									}
									else
									{
										return 2;
									}
								}
								catch (System.Exception)
								{
									return 2;
								}

								break;
							default:
								return 2;
						}

						break;
					default:
						break;
				} // switch
			} // for

			// Every accepted layout sets this flag, so leaving out the final argument of a layout
			// returns 2.
			if (logFileDefined)
			{
				return 0;
			}

			return 2;
		}
		#endregion
	}
}

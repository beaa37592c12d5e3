/*
 * Picks the firmware image to flash for each sub-device of an 8400 download from a set of lfw
 * files, then checks it before it is used. CheckHwInterfaceId and CheckHwIdentString test the
 * content bit mask and call a SetValidFile overload. That overload compares each image's hardware
 * id or ident string with the loader's value, widened by an optional extended XML config, and
 * marks the winning image as Chosen. The Get methods find the image only through that Chosen flag,
 * so they give results only after a Check call has run for that controller. Progress and errors go
 * as MessageHandler items into the shared MessageQueue. When a marker file exists, a chosen image
 * is also written to a .bin file in the user's Personal folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering.Firmware.Contracts.Model;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
	/// <summary>
	/// All state is the static MessageQueue, so every caller in the process shares one queue. The
	/// Controller bit values equal the contentIn masks tested in the Check methods.
	/// </summary>
	internal static class MultipleControllerHelper
	{
		#region [Declarations]

		/// <summary>
		/// Enumeration of the possible controller types.
		/// </summary>
		[Flags]
		internal enum Controller : uint
		{
			/// <summary>
			/// No control unit.
			/// </summary>
			None,
			/// <summary>
			/// Integrated flash control unit (called CU for Control Unit).
			/// </summary>
			IntFlashControlUnit = 1,
			/// <summary>
			/// External flash control unit.
			/// </summary>
			ExtFlashControlUnit = 2,
			/// <summary>
			/// Integrated flash base unit (called BU for Base Unit).
			/// </summary>
			IntFlashBaseUnit = 4,
			/// <summary>
			/// Integrated second control unit (called CU2 for Control Unit 2).
			/// </summary>
			IntFlashSecondControlUnit = 8,
			/// <summary>
			/// Integrated flash mci interface (called MCI1)
			/// </summary>
			IntFlashMci1 = 16,
			/// <summary>
			/// Integrated flash mci interface (called MCI2)
			/// </summary>
			IntFlashMci2 = 32,
			/// <summary>
			/// External EEPROM (Electrical EPROM, memory for easy parameter access).
			/// </summary>
			ExtEeprom = 64,
			/// <summary>
			/// External FPGA (Field Programmable Gate Array).
			/// </summary>
			ExtFpga = 128
		}
		#endregion
		#region [Properties]
		/// <summary>
		/// Message queue to transport the messages out of this MVC.
		/// </summary>
		public static Queue<IMessageHandler> MessageQueue { get; internal set; }
		#endregion
		#region [MethodsInternal]

		/// <summary>
		/// Does nothing while MessageQueue is null, so messages are dropped until a queue is
		/// assigned. The lock is taken on the queue instance itself, so a reader on another thread
		/// has to lock that same instance.
		/// </summary>
		private static void SetMessage(MessageHandler messageHandler)
		{
			if (MessageQueue == null)
			{
				return;
			}

			lock (MessageQueue)
			{
				MessageQueue.Enqueue(messageHandler);
			}
		}

		/// <summary>
		/// Writes the image's firmware bytes to a file named after the controller in the Personal
		/// folder, but only when a GenerateBinFiles.cmd marker exists in the current directory. An
		/// IOException is swallowed without a message.
		/// </summary>
		private static void GenerateBinFiles(ILfwFileSingle fw,uint controller)
		{
			try
			{
				if (new FileInfo(Path.Combine(Environment.CurrentDirectory, @"GenerateBinFiles.cmd")).Exists)
				{
					string fileName = string.Empty;

					// The tests run in sequence, so when several bits are set the last match wins:
					// a controller value of 1|64 writes Eeprom.bin. None and IntFlashMci2 get no
					// name and leave the method without writing anything.
					if ((uint)Controller.IntFlashControlUnit == (controller & (uint)Controller.IntFlashControlUnit))
					{
						fileName = @"Bin_CU.bin";
					}
					if ((uint)Controller.ExtFlashControlUnit == (controller & (uint)Controller.ExtFlashControlUnit))
					{
						fileName = @"Ext_CU.bin";
					}
					if ((uint)Controller.IntFlashBaseUnit == (controller & (uint)Controller.IntFlashBaseUnit))
					{
						fileName = @"Bin_BU.bin";
					}
					if ((uint)Controller.IntFlashSecondControlUnit == (controller & (uint)Controller.IntFlashSecondControlUnit))
					{
						fileName = @"Bin_CU2.bin";
					}
					if ((uint)Controller.IntFlashMci1 == (controller & (uint)Controller.IntFlashMci1))
					{
						fileName = @"Bin_MCI1.bin";
					}
					if ((uint)Controller.ExtEeprom == (controller & (uint)Controller.ExtEeprom))
					{
						fileName = @"Eeprom.bin";
					}
					if ((uint)Controller.ExtFpga == (controller & (uint)Controller.ExtFpga))
					{
						fileName = @"Fpga.bin";
					}

					if (string.IsNullOrEmpty(fileName))
					{
						return;
					}

					// FileMode.Create replaces an earlier dump for the same controller.
					BinaryWriter writer = new BinaryWriter(new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName), FileMode.Create));
					writer.Write(fw.FirmwareBuffer.ToArray());
					writer.Close();
				}
			}
			catch (IOException)
			{
			}
			catch (Exception ex)
			{
				// Any exception other than IOException ends here: its message characters are
				// written to Exception.bin in the same folder, and nothing is rethrown.
				BinaryWriter writerException = new BinaryWriter(new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Exception.bin"), FileMode.Create));
				writerException.Write(ex.Message.ToArray());
				writerException.Close();
			}
		}

		/// <summary>
		/// Returns the extra hardware interface ids that the extended config lists for this image's
		/// id under the controller's section. Gives null when the file is missing, when the
		/// controller has no section name, or when the id has no entry.
		/// </summary>
		private static IEnumerable<uint> GetUsableHwInterfaceIdsForThisFw(
			string exConfigFile,
			uint controller,
			uint hwInterfaceId)
		{
			if (!File.Exists(exConfigFile))
			{
				return null;
			}

			string str = "";

			// Uses the same last-wins mapping as GenerateBinFiles. ExtFlashControlUnit and
			// IntFlashMci2 have no section name here, so they always yield null.
			if ((uint)Controller.IntFlashControlUnit == (controller & (uint)Controller.IntFlashControlUnit))
			{
				str = "HW_Interface_Id_CU";
			}
			if ((uint)Controller.IntFlashBaseUnit == (controller & (uint)Controller.IntFlashBaseUnit))
			{
				str = "HW_Interface_Id_BU";
			}
			if ((uint)Controller.IntFlashSecondControlUnit == (controller & (uint)Controller.IntFlashSecondControlUnit))
			{
				str = @"HW_Interface_Id_CU2";
			}
			if ((uint)Controller.IntFlashMci1 == (controller & (uint)Controller.IntFlashMci1))
			{
				str = "HW_Interface_Id_MCI1";
			}
			if ((uint)Controller.ExtEeprom == (controller & (uint)Controller.ExtEeprom))
			{
				str = "HW_Interface_Id_EEPROM";
			}
			if ((uint)Controller.ExtFpga == (controller & (uint)Controller.ExtFpga))
			{
				str = "HW_Interface_Id_FPGA";
			}

			if (string.IsNullOrEmpty(str))
			{
				return null;
			}

			List<uint> uintList;
			// The config file is parsed again on every call.
			Dictionary<uint, List<uint>> dictionary = ReadExtendedConfig(exConfigFile, str);
			if (dictionary != null && dictionary.TryGetValue(hwInterfaceId, out uintList))
			{
				return uintList;
			}

			return null;
		}

		/// <summary>
		/// String counterpart of GetUsableHwInterfaceIdsForThisFw, with the same section names and
		/// null cases. Keys and entries stay as the raw attribute text.
		/// </summary>
		private static IEnumerable<string> GetUsableHwIdentStringsForThisFw(
			string exConfigFile,
			uint controller,
			string hwIdentString)
		{
			if (!File.Exists(exConfigFile))
			{
				return null;
			}

			string str = string.Empty;

			if ((uint)Controller.IntFlashControlUnit == (controller & (uint)Controller.IntFlashControlUnit))
			{
				str = "HW_Interface_Id_CU";
			}
			if ((uint)Controller.IntFlashBaseUnit == (controller & (uint)Controller.IntFlashBaseUnit))
			{
				str = "HW_Interface_Id_BU";
			}
			if ((uint)Controller.IntFlashSecondControlUnit == (controller & (uint)Controller.IntFlashSecondControlUnit))
			{
				str = @"HW_Interface_Id_CU2";
			}
			if ((uint)Controller.IntFlashMci1 == (controller & (uint)Controller.IntFlashMci1))
			{
				str = "HW_Interface_Id_MCI1";
			}
			if ((uint)Controller.ExtEeprom == (controller & (uint)Controller.ExtEeprom))
			{
				str = "HW_Interface_Id_EEPROM";
			}
			if ((uint)Controller.ExtFpga == (controller & (uint)Controller.ExtFpga))
			{
				str = "HW_Interface_Id_FPGA";
			}

			if (string.IsNullOrEmpty(str))
			{
				return null;
			}

			List<string> stringList;
			// The key is looked up with the dictionary's default case-sensitive comparison,
			// although section and attribute names were matched ignoring case.
			Dictionary<string, List<string>> dictionary = ReadExtendedConfigString(exConfigFile, str);
			if (dictionary != null && dictionary.TryGetValue(hwIdentString, out stringList))
			{
				return stringList;
			}

			return null;
		}

		/// <summary>
		/// Scans the XML for the first Controller element whose first attribute is Type equal to
		/// controllerType, ignoring case. Each HardwareInterfaceId element after it maps its Value
		/// attribute to the list of all its later attribute values.
		/// </summary>
		private static Dictionary<uint, List<uint>> ReadExtendedConfig(string file, string controllerType)
		{
			XmlTextReader xmlTextReader = new XmlTextReader(new StreamReader(file));
			// With XmlResolver set to null, external DTDs and entities are not resolved.
			xmlTextReader.XmlResolver = null;
			bool flag = false;
			Dictionary<uint, List<uint>> dictionary = null;
			try
			{
				while (xmlTextReader.Read())
				{
					switch (xmlTextReader.NodeType)
					{
						case XmlNodeType.Element:
							if (string.Compare(xmlTextReader.Name, "Controller", StringComparison.OrdinalIgnoreCase) == 0)
							{
								// After this call Name refers to the attribute rather than the
								// element, which is why the Type test reads Name again.
								xmlTextReader.MoveToFirstAttribute();
								if (string.Compare(xmlTextReader.Name, "Type", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(xmlTextReader.Value, controllerType, StringComparison.OrdinalIgnoreCase) == 0)
								{
									flag = true;
								}
							}
							// Once flag is set it stays set. HardwareInterfaceId elements
							// therefore count until the matching Controller ends, and a Controller
							// of another type in between does not clear the flag.
							if (flag && string.Compare(xmlTextReader.Name, "HardwareInterfaceId", StringComparison.OrdinalIgnoreCase) == 0)
							{
								List<uint> uintList = new List<uint>();
								try
								{
									xmlTextReader.MoveToFirstAttribute();
									uint key;
									// Attribute order matters: Value must come first, or the whole
									// result is null. For example, <HardwareInterfaceId Value="5"
									// A="7" B="9"/> gives the entry 5 -> [7, 9]; the names of the
									// later attributes are ignored.
									if (string.Compare(xmlTextReader.Name, "Value", StringComparison.OrdinalIgnoreCase) == 0)
									{
										// Convert.ToUInt32 with InvariantCulture accepts decimal
										// text only. Text such as "0x5" raises FormatException,
										// which turns the whole result into null.
										key = Convert.ToUInt32(xmlTextReader.Value, CultureInfo.InvariantCulture);
									}
									else
									{
										return null;
									}
									while (xmlTextReader.MoveToNextAttribute())
									{
										uintList.Add(Convert.ToUInt32(xmlTextReader.Value, CultureInfo.InvariantCulture));
									}
									if (dictionary == null)
									{
										dictionary = new Dictionary<uint, List<uint>>();
									}
									// Dictionary.Add throws ArgumentException for a repeated
									// Value, and this method does not catch it.
									dictionary.Add(key, uintList);
								}
								catch (FormatException)
								{
									return null;
								}
							}
							break;
						case XmlNodeType.EndElement:
							// Returning at the matching Controller's end tag keeps ids from later
							// sections out. The dictionary is still null if that section held no
							// HardwareInterfaceId element.
							if (string.Compare(xmlTextReader.Name, "Controller", StringComparison.OrdinalIgnoreCase) == 0 & flag)
							{
								return dictionary;
							}
							break;
					}
				}
			}
			catch (XmlException)
			{
				// Malformed XML met before a return point gives null rather than a partial map.
				return null;
			}
			// Reached when no Controller end tag follows the match, for example after a
			// self-closing matching Controller, which raises no EndElement. Ids are then collected
			// up to the next Controller end tag or the end of the document.
			return dictionary;
		}

		/// <summary>
		/// Same scan and return points as ReadExtendedConfig, but keys and entries keep the
		/// attribute text instead of being parsed to uint.
		/// </summary>
		private static Dictionary<string, List<string>> ReadExtendedConfigString(
			string file,
			string controllerType)
		{
			XmlTextReader xmlTextReader = new XmlTextReader(new StreamReader(file));
			xmlTextReader.XmlResolver = null;
			bool flag = false;
			Dictionary<string, List<string>> dictionary = null;
			try
			{
				while (xmlTextReader.Read())
				{
					switch (xmlTextReader.NodeType)
					{
						case XmlNodeType.Element:
							if (string.Compare(xmlTextReader.Name, "Controller", StringComparison.OrdinalIgnoreCase) == 0)
							{
								xmlTextReader.MoveToFirstAttribute();
								if (string.Compare(xmlTextReader.Name, "Type", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(xmlTextReader.Value, controllerType, StringComparison.OrdinalIgnoreCase) == 0)
								{
									flag = true;
								}
							}
							if (flag && string.Compare(xmlTextReader.Name, "HardwareInterfaceId", StringComparison.OrdinalIgnoreCase) == 0)
							{
								List<string> stringList = new List<string>();
								try
								{
									xmlTextReader.MoveToFirstAttribute();
									string key;
									if (string.Compare(xmlTextReader.Name, "Value", StringComparison.OrdinalIgnoreCase) == 0)
									{
										// No trimming or case folding is done, so " 5" and "5" are
										// different keys.
										key = xmlTextReader.Value;
									}
									else
									{
										return null;
									}
									while (xmlTextReader.MoveToNextAttribute())
									{
										stringList.Add(xmlTextReader.Value);
									}
									if (dictionary == null)
									{
										dictionary = new Dictionary<string, List<string>>();
									}
									dictionary.Add(key, stringList);
								}
								catch (FormatException)
								{
									return null;
								}
							}
							break;
						case XmlNodeType.EndElement:
							if (string.Compare(xmlTextReader.Name, "Controller", StringComparison.OrdinalIgnoreCase) == 0 & flag)
							{
								return dictionary;
							}
							break;
					}
				}
			}
			catch (XmlException)
			{
				return null;
			}
			return dictionary;
		}

		/// <summary>
		/// Returns true when the image's id equals the loader's id, or when the loader's id appears
		/// in the extra list. A null list means only the exact match counts.
		/// </summary>
		public static bool MatchHwId(
		  int hwIId,
		  int hwInterfaceIdFromLoader,
		  IEnumerable<uint> extraListOfUsableHwIds)
		{
			bool flag = false;
			if (hwIId == hwInterfaceIdFromLoader)
			{
				SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "HW Interface Id from Loader matches: {0}", (object)hwInterfaceIdFromLoader), 99));
				return true;
			}

			if (extraListOfUsableHwIds == null)
			{
				return false;
			}

			// Each list entry is logged before it is compared, so the log shows every id tried up
			// to the first hit. Example: image id 3 and loader id 7 with list [5, 7] logs 5 and 7,
			// then returns true.
			foreach (uint num in extraListOfUsableHwIds)
			{
				SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Hw Interface from List: {0}", (object)num), 99));
				// The uint entry is cast to int, so values above int.MaxValue compare as negative
				// numbers, the same way the callers cast the loader id.
				if (hwInterfaceIdFromLoader == (int)num)
				{
					flag = true;
					break;
				}
			}
			return flag;
		}

		/// <summary>
		/// String form of MatchHwId. Matching goes through CheckFwType over the length of the
		/// loader's string, so hwIIdentStringFromLoader must not be null.
		/// </summary>
		private static bool MatchHwId(
		  string hwIId,
		  string hwIIdentStringFromLoader,
		  IEnumerable<string> extraListOfUsableHwIds,
		  bool isBoot)
		{
			bool flag = false;
			if (CheckFwType(hwIId, hwIIdentStringFromLoader, hwIIdentStringFromLoader.Length, isBoot))
			{
				SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "HW Ident string from Loader matches: {0}", (object)hwIIdentStringFromLoader), 99));
				return true;
			}

			if (extraListOfUsableHwIds == null)
			{
				return false;
			}

			foreach (string extraListOfUsableHwId in extraListOfUsableHwIds)
			{
				SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "HW Ident string from List: {0}", (object)extraListOfUsableHwId), 99));
				// The argument order differs from the first check. CheckFwType treats its two
				// strings alike, so the result is the same either way.
				if (CheckFwType(hwIIdentStringFromLoader, extraListOfUsableHwId, hwIIdentStringFromLoader.Length, isBoot))
				{
					flag = true;
					break;
				}
			}
			return flag;
		}

		/// <summary>
		/// Chooses the firmware image for one sub-device according to the contentIn bit mask and
		/// returns true when that sub-device's requirement is met. Example: contentIn 0x43 with
		/// C8400Cu chooses a CU image and then an external CU image, and both must succeed.
		/// </summary>
		public static bool CheckHwInterfaceId(uint hwInterfaceId, BootProtocol8400.Components8400 subDevice, ushort contentIn, uint hwInterfaceIdFromLoader, IEnumerable<ILfwFileSingle> files8400, string extendConfigFile)
		{
			bool result = false;
			switch (subDevice)
			{
				case BootProtocol8400.Components8400.C8400Cu:
					{
						uint hwInterfaceIdFromIniConfig = hwInterfaceId;
						// Bit 1 means the lfw contains a CU image. The files are materialised
						// once, so both SetValidFile calls walk the same sequence.
						if (1 == (contentIn & 1))
						{
							ILfwFileSingle[] lfwFiles = files8400 as ILfwFileSingle[] ?? files8400.ToArray();
							result = SetValidFile(lfwFiles, (uint)Controller.IntFlashControlUnit, (int)hwInterfaceIdFromLoader, (int)hwInterfaceIdFromIniConfig, extendConfigFile);
							if (result && 2 == (contentIn & 2))
							{
								// The external CU image is chosen with -1/-1, the don't-care case,
								// so its id is not checked. It is tried only after the internal CU
								// image was chosen.
								result = SetValidFile(lfwFiles, (uint)Controller.ExtFlashControlUnit, -1, -1, extendConfigFile);
							}
						}
						else
						{
							// Without a CU image, only the configured id is compared with the
							// loader's id, and error -58 is reported when they differ.
							if (MatchHwId((int)hwInterfaceIdFromIniConfig, (int)hwInterfaceIdFromLoader, null))
							{
								result = true;
								SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "No CU bin file in lfw - 'HW Interface Id (from loader) = {0}' (Info: 'HW Interface Id from config = {1}')", (object)hwInterfaceIdFromLoader, (object)hwInterfaceIdFromIniConfig), 99));
							}
							else
							{
								SetMessage(new MessageHandler(-58, MessageQualityTypes.Error, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "No CU bin file in lfw - 'HW Interface Id (from loader) = {0}' (Info: 'HW Interface Id from config = {1}')", (object)hwInterfaceIdFromLoader, (object)hwInterfaceIdFromIniConfig), 7));
							}
						}
						break;
					}
				case BootProtocol8400.Components8400.C8400Bu:
					{
						// BU, CU2 and MCI1 give false when their bit is clear, while EEPROM and
						// FPGA below give true. A subDevice not listed in the switch also gives
						// false.
						if (4 == (contentIn & 4))
						{
							uint hwInterfaceIdFromIniConfig = hwInterfaceId;
							result = SetValidFile(files8400, (uint)Controller.IntFlashBaseUnit, (int)hwInterfaceIdFromLoader, (int)hwInterfaceIdFromIniConfig, extendConfigFile);
						}
						break;
					}
				case BootProtocol8400.Components8400.C8400Cu2:
					{
						if (8 == (contentIn & 8))
						{
							uint hwInterfaceIdFromIniConfig = hwInterfaceId;
							result = SetValidFile(files8400, (uint)Controller.IntFlashSecondControlUnit, (int)hwInterfaceIdFromLoader, (int)hwInterfaceIdFromIniConfig, extendConfigFile);
						}
						break;
					}
				case BootProtocol8400.Components8400.C8400Mci1:
					{
						if (16 == (contentIn & 16))
						{
							uint hwInterfaceIdFromIniConfig = hwInterfaceId;
							result = SetValidFile(files8400, (uint)Controller.IntFlashMci1, (int)hwInterfaceIdFromLoader, (int)hwInterfaceIdFromIniConfig, extendConfigFile);
						}
						break;
					}
				case BootProtocol8400.Components8400.CEeprom:
					{
						if (64 == (contentIn & 64))
						{
							// EEPROM and FPGA images are chosen in don't-care mode, without an id
							// check.
							result = SetValidFile(files8400, (uint)Controller.ExtEeprom, -1, -1, extendConfigFile);
						}
						else
						{
							result = true;
						}
						break;
					}
				case BootProtocol8400.Components8400.CFpga:
					{
						if (128 == (contentIn & 128))
						{
							result = SetValidFile(files8400, (uint)Controller.ExtFpga, -1, -1, extendConfigFile);
						}
						else
						{
							result = true;
						}
						break;
					}
			}
			return result;
		}

		/// <summary>
		/// Marks one image whose Content equals controller as Chosen and returns true, comparing
		/// ids through MatchHwId and the extended config. Passing -1 for both ids, or 0xCAFE as the
		/// loader id, switches on don't-care mode, in which an unnumbered image is accepted without
		/// a match.
		/// </summary>
		private static bool SetValidFile(IEnumerable<ILfwFileSingle> arrayOfBin, uint controller, int hwInterfaceIdFromLoader, int hwInterfaceIdFromIniConfig, string extendConfigFile)
		{
			bool isOk = false;
			if (((-1 == hwInterfaceIdFromLoader && -1 == hwInterfaceIdFromIniConfig) ||
				 0xCAFE == hwInterfaceIdFromLoader)) 
			{
				SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Set DON'T CARE! - 'using HW Interface Id (from Loader) = {0}'", (object)hwInterfaceIdFromLoader), 99));
				isOk = true;
			}

			bool flag2 = false;
			// This check comes after the don't-care message, so that message is logged even when
			// there are no files.
			if (arrayOfBin == null)
			{
				return false;
			}

			foreach (ILfwFileSingle lfwFile in arrayOfBin)
			{
				// Content is compared for equality, so an image counts only for exactly this one
				// controller bit.
				if (lfwFile.Content == controller)
				{
					uint hwIId = lfwFile.HardwareInterfaceId;
					// A VariantNo above 0 marks one of several variants. Variants that don't match
					// are skipped, the first that matches wins, and no later file is looked at.
					if (lfwFile.VariantNo > 0U)
					{
						// Variants need a real id to choose between them, so in don't-care mode
						// this logs error -250 and stops with false.
						if (isOk)
						{
							SetMessage(new MessageHandler(-250, MessageQualityTypes.Error, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Configuration problem: several firmware variants (controller: {0})", (object)controller), 0));
							break;
						}

						IEnumerable<uint> usableHwIdsForThisFw = GetUsableHwInterfaceIdsForThisFw(extendConfigFile, controller, hwIId);
						if (!MatchHwId((int)hwIId, hwInterfaceIdFromLoader, usableHwIdsForThisFw))
						{
							continue;
						}

						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Variant: {0} is valid for controller: {1} - 'using HW Interface Id (from lfw) = {2}'", (object)lfwFile.VariantNo, (object)controller, (object)hwIId), 99));
						GenerateBinFiles(lfwFile, controller);
						lfwFile.Chosen = true;
						flag2 = true;
						break;
					}

					// An unnumbered image with id 0 takes the configured id instead. Example: lfw
					// id 0, config id 12 and loader id 12 match through the configured value.
					if (hwIId == 0U)
					{
						hwIId = (uint)hwInterfaceIdFromIniConfig;
						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Just one variant for controller: {0} - 'set HW Interface Id (from config) = {1}' (Info: 'HW Interface Id from lfw = 0')", (object)controller, (object)hwIId), 99));
					}

					else
					{
						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Just one variant for controller: {0} - 'set HW Interface Id (from lfw) = {1}' (Info: 'HW Interface Id from config = {2}')", (object)controller, (object)hwIId, (object)hwInterfaceIdFromIniConfig), 99));
					}

					IEnumerable<uint> usableHwIdsForThisFw1 = GetUsableHwInterfaceIdsForThisFw(extendConfigFile, controller, hwIId);
					// If this unnumbered image does not match, the loop goes on, so a later image
					// for the same controller can still be chosen.
					if (isOk || MatchHwId((int)hwIId, hwInterfaceIdFromLoader, usableHwIdsForThisFw1))
					{
						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Just one variant for controller: {0} - 'set HW Interface Id = {1}' (Don't care = {2}')", (object)controller, (object)hwIId, (object)isOk), 99));
						GenerateBinFiles(lfwFile, controller);
						// Chosen is the only state handed on: the Get methods below find the image
						// through it.
						lfwFile.Chosen = true;
						flag2 = true;
						break;
					}
				}
			}

			return flag2;
		}

		/// <summary>
		/// Returns the first Chosen image for the controller whose stored checksum equals the byte
		/// sum of its buffer. Each Chosen image that fails logs error -81, and null comes back when
		/// none passes.
		/// </summary>
		public static ILfwFileSingle GetValidFile(IEnumerable<ILfwFileSingle> arrayOfBin, uint controller)
		{
			foreach (ILfwFileSingle lfwFile in arrayOfBin)
			{
				if (lfwFile.Content == controller && lfwFile.Chosen)
				{
					if (lfwFile.FirmwareChecksum == SimpleChecksum(lfwFile.FirmwareBuffer))
					{
						return lfwFile;
					}
					SetMessage(new MessageHandler(-81, MessageQualityTypes.Error, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Checksum mismatch (controller: {0})", (object)controller), 7));
				}
			}
			return null;
		}

		/// <summary>
		/// The chosen image of the controller. A chosen image whose checksum does not match gives
		/// null, the error -81 and success cleared: the download stops before the image's flash is erased.
		/// </summary>
		public static ILfwFileSingle GetCheckedFile(IEnumerable<ILfwFileSingle> arrayOfBin, uint controller, ref bool success, ref int error)
		{
			ILfwFileSingle file = GetValidFile(arrayOfBin, controller);
			// A nonzero size shows that a Chosen image exists, so null here means every such image
			// failed its checksum. With no Chosen image, or a size of 0, success and error are
			// left as they were.
			if (file == null && GetValidFileSize(arrayOfBin, controller) != 0)
			{
				error = -81;
				success = false;
			}

			return file;
		}

		/// <summary>
		/// Calculates a simple checksum which is built by adding all bytes starting with a default value of 0.
		/// Exceeding the 32-Bit size limit is acceptable because the result is truncated to 32-Bit by intention.
		/// </summary>
		/// <param name="firmwareBuffer">Buffer to be checked with checksum.</param>
		/// <returns>Returns the checksum as unsigned 32-Bit integer.</returns>
		private static uint SimpleChecksum(IEnumerable<byte> firmwareBuffer)
		{
			// Example: the bytes 0xFF and 0x02 give 0x101. The sum starts from 0 on each call, and
			// the buffer is enumerated once.
			uint result = 0;
			foreach (byte b in firmwareBuffer)
			{
				result += b;
			}
			return result;
		}

		/// <summary>
		/// Reads the Chosen image's MinBootLoaderVersion without testing its checksum. Returns null
		/// when no image for the controller is Chosen.
		/// </summary>
		public static string GetMinBootLoaderVersion(IEnumerable<ILfwFileSingle> arrayOfBin, uint controller)
		{
			foreach (ILfwFileSingle lfwFile in arrayOfBin)
			{
				if (lfwFile.Content == controller && lfwFile.Chosen)
				{
					return lfwFile.MinBootLoaderVersion;
				}
			}
			return null;
		}

		/// <summary>
		/// Gives the size of the first Chosen image for the controller, or 0 when none is Chosen.
		/// GetCheckedFile uses this to tell a missing image from a failed checksum.
		/// </summary>
		public static uint GetValidFileSize(IEnumerable<ILfwFileSingle> arrayOfBin, uint controller)
		{
			foreach (ILfwFileSingle lfwFile in arrayOfBin)
			{
				if (lfwFile.Content == controller && lfwFile.Chosen)
				{
					return lfwFile.FirmwareSize;
				}
			}
			return 0;
		}

		/// <summary>
		/// Ident-string version of the id-based SetValidFile, with the same variant and don't-care
		/// rules. Don't-care applies when both strings are null or empty, or when the loader string
		/// is the text 0xCAFE.
		/// </summary>
		private static bool SetValidFile(
		  IEnumerable<ILfwFileSingle> arrayOfBin,
		  uint controller,
		  string hwIdentStringFromLoader,
		  string hwIdentStringFromIniConfig,
		  string extendConfigFile,
		  bool isBoot)
		{
			bool isOk = false;
			// 0xCAFE is compared as text with ordinal equality, so 0xcafe or 0XCAFE does not
			// switch on don't-care.
			if (((string.IsNullOrEmpty(hwIdentStringFromLoader) && string.IsNullOrEmpty(hwIdentStringFromIniConfig)) || "0xCAFE" == hwIdentStringFromLoader))
			{
				SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Set DON'T CARE! - 'using HW Ident string (from Loader) = {0}'", (object)(hwIdentStringFromLoader)), 99));
				isOk = true;
			}

			bool flag2 = false;
			if (arrayOfBin == null)
			{
				return false;
			}

			foreach (ILfwFileSingle lfwFile in arrayOfBin)
			{
				if (lfwFile.Content == controller)
				{
					string hwIId = lfwFile.HardwareIdentString;
					if (lfwFile.VariantNo > 0U)
					{
						if (isOk)
						{
							SetMessage(new MessageHandler(-250, MessageQualityTypes.Error, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Configuration problem: several firmware variants (controller: {0})", (object)controller), 0));
							break;
						}

						IEnumerable<string> usableHwIdsForThisFw = GetUsableHwIdentStringsForThisFw(extendConfigFile, controller, hwIId);

						// isBoot is passed through to CheckFwType, where it skips positions 2 and
						// 3 of the strings.
						if (!MatchHwId(hwIId, hwIdentStringFromLoader, usableHwIdsForThisFw, isBoot))
						{
							continue;
						}


						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Variant: {0} is valid for controller: {1} - 'using HW Ident string (from lfw) = {2}'", (object)lfwFile.VariantNo, (object)controller, (object)hwIId), 99));
						GenerateBinFiles(lfwFile, controller);
						lfwFile.Chosen = true;
						flag2 = true;
						break;
					}

					// An unnumbered image without an ident string uses the configured string. If
					// that string is empty too, CheckFwType rejects it unless don't-care is set.
					if (string.IsNullOrEmpty(hwIId))
					{
						hwIId = hwIdentStringFromIniConfig;
						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Just one variant for controller: {0} - 'set HW Ident string (from config) = {1}' (Info: 'HW Ident string  from lfw = 0')", (object)controller, (object)hwIId), 99));
					}

					else
					{
						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Just one variant for controller: {0} - 'set HW Ident string (from lfw) = {1}' (Info: 'HW Ident string from config = {2}')", (object)controller, (object)hwIId, (object)hwIdentStringFromIniConfig), 99));
					}

					IEnumerable<string> usableHwIdsForThisFw1 = GetUsableHwIdentStringsForThisFw(extendConfigFile, controller, hwIId);
					if (isOk || MatchHwId(hwIId, hwIdentStringFromLoader, usableHwIdsForThisFw1, isBoot))
					{
						SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "Just one variant for controller: {0} - 'set HW Ident string = {1}' (Don't care = {2}')", (object)controller, (object)hwIId, (object)isOk), 99));
						GenerateBinFiles(lfwFile, controller);
						lfwFile.Chosen = true;
						flag2 = true;
						break;
					}

				}
			}

			return flag2;
		}

		/// <summary>
		/// String counterpart of CheckHwInterfaceId, with the same bit tests and the same result
		/// for each sub-device.
		/// </summary>
		public static bool CheckHwIdentString(string hwIdendString, BootProtocol8400.Components8400 subDevice, ushort contentIn, string hwIdentStringFromLoader, IEnumerable<ILfwFileSingle> files, string extendConfigFile, bool isBoot)
		{
			bool result = false;
			switch (subDevice)
			{
				case BootProtocol8400.Components8400.C8400Cu:
					{
						string str = hwIdendString;
						if (1 == (contentIn & 1))
						{
							ILfwFileSingle[] arrayOfBin = files as ILfwFileSingle[] ?? files.ToArray();
							result = SetValidFile(arrayOfBin, (uint)Controller.IntFlashControlUnit, hwIdentStringFromLoader, str, extendConfigFile, isBoot);
							if (result && 2 == (contentIn & 2))
							{
								// Empty strings make the external CU choice a don't-care one.
								result = SetValidFile(arrayOfBin, (uint)Controller.ExtFlashControlUnit, string.Empty, string.Empty, extendConfigFile, isBoot);
							}
						}
						else if (MatchHwId(str, hwIdentStringFromLoader, null, isBoot))
						{
							result = true;
							SetMessage(new MessageHandler(0, MessageQualityTypes.Info, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "No CU bin file in lfw - 'HW Ident string (from loader) = {0}' (Info: 'HW Ident string from config = {1}')", (object)hwIdentStringFromLoader, (object)str), 99));
						}
						else
						{
							SetMessage(new MessageHandler(-58, MessageQualityTypes.Error, string.Format((IFormatProvider)CultureInfo.InvariantCulture, "No CU bin file in lfw - 'HW Ident string (from loader) = {0}' (Info: 'HW Ident string from config = {1}')", (object)hwIdentStringFromLoader, (object)str), 7));
						}
						break;
					}
				case BootProtocol8400.Components8400.C8400Bu:
					{
						if (4 == (contentIn & 4))
						{
							string str = hwIdendString;
							result = SetValidFile(files, (uint)Controller.IntFlashBaseUnit, hwIdentStringFromLoader, str, extendConfigFile, isBoot);
						}
						break;
					}
				case BootProtocol8400.Components8400.C8400Cu2:
					{
						if (8 == (contentIn & 8))
						{
							string str = hwIdendString;
							result = SetValidFile(files, (uint)Controller.IntFlashSecondControlUnit, hwIdentStringFromLoader, str, extendConfigFile, isBoot);
						}
						break;
					}
				case BootProtocol8400.Components8400.C8400Mci1:
					{
						if (16 == (contentIn & 16))
						{
							string str = hwIdendString;
							result = SetValidFile(files, (uint)Controller.IntFlashMci1, hwIdentStringFromLoader, str, extendConfigFile, isBoot);
						}
						break;
					}
				case BootProtocol8400.Components8400.CEeprom:
					{
						if (64 == (contentIn & 64))
						{
							// EEPROM passes empty strings and a null config path, so its image is
							// chosen in don't-care mode without the extended config being read.
							result = SetValidFile(files, (uint)Controller.ExtEeprom, string.Empty, string.Empty, null, isBoot);
						}
						else
						{
							result = true;
						}
						break;
					}
				case BootProtocol8400.Components8400.CFpga:
					{
						if (128 == (contentIn & 128))
						{
							string str = hwIdendString;
							// Unlike the id-based method, FPGA here is checked against the ident
							// strings and the extended config.
							result = SetValidFile(files, (uint)Controller.ExtFpga, hwIdentStringFromLoader, str, extendConfigFile, isBoot);
						}
						else
						{
							result = true;
						}
						break;
					}
			}
			return result;
		}

		/// <summary>
		/// Compares the first identLength characters of the two strings. A position passes when
		/// either string has X or x there, or when both characters are equal. Null or empty
		/// strings, or a string shorter than identLength, give false.
		/// </summary>
		public static bool CheckFwType(string fwTypeFromConfig, string fwType, int identLength, bool isBoot)
		{
			if (string.IsNullOrEmpty(fwTypeFromConfig))
			{
				return false;
			}
			if (string.IsNullOrEmpty(fwType))
			{
				return false;
			}
			if (fwTypeFromConfig.Length < identLength || fwType.Length < identLength)
			{
				return false;
			}

			for (int index = 0; index < identLength; ++index)
			{
				// In boot mode positions 2 and 3 are always accepted. Example: "12XA" against
				// "1234" fails at position 3 normally, but matches when isBoot is true.
				if (isBoot && (index == 2 || index == 3))
				{
					continue;
				}

				// Only the X test ignores case; the character comparison itself is ordinal, so "a"
				// and "A" differ. An identLength of 0 skips the loop and returns true for any two
				// non-empty strings.
				if (string.Compare(fwTypeFromConfig, index, "X", 0, 1, StringComparison.OrdinalIgnoreCase) != 0 
					&& string.Compare(fwType, index, "X", 0, 1, StringComparison.OrdinalIgnoreCase) != 0 
					&& string.CompareOrdinal(fwTypeFromConfig, index, fwType, index, 1) != 0)
				{
					return false;
				}
			}
			return true;
		}
		#endregion
	}
}

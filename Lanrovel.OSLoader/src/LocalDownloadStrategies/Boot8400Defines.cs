namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
	using System.Runtime.InteropServices;

	/// <summary>
	/// Definitions for the 8400 boot loader.
	/// </summary>
	internal static class Boot8400Defines
	{
		/// <summary>
		/// The boot command length.
		/// </summary>
		public const uint CSize8400Ekz = 8;

		/// <summary>
		/// Boot memory request packet size.
		/// </summary>
		public const uint CSizeMemRequest = 8;

		/// <summary>
		/// The response start tag.
		/// </summary>
		public const byte CBootMsgStartTag = 94;

		/// <summary>
		/// Illegal command.
		/// </summary>
		public const byte CBootCmdIllegal = 255;

		/// <summary>
		/// Request to gateway for Baseunit.
		/// </summary>
		public const byte CBootCmdReqGatewayBu = 1;

		/// <summary>
		/// Request to gateway for MCI.
		/// </summary>
		public const byte CBootCmdReqGatewayMci1 = 3;

		/// <summary>
		/// Request to gateway for MCI.
		/// </summary>
		public const byte CBootCmdReqGatewayMci2 = 4;

		/// <summary>
		/// Request to gateway for CU2.
		/// </summary>
		public const byte CBootCmdReqGatewayCu2 = 5;

		/// <summary>
		/// Request to gateway for EEPROM.
		/// </summary>
		public const byte CBootCmdReqGatewayEeprom = 6;

		/// <summary>
		/// Request to gateway for FPGA.
		/// </summary>
		public const byte CBootCmdReqGatewayFpga = 7;

		/// <summary>
		/// Request to start kommunication.
		/// </summary>
		public const byte CBootCmdReqKommuStart = 2;

		/// <summary>
		/// Request to check the CRC.
		/// </summary>
		public const byte CBootCmdReqCrcExtFlash = 23;

		/// <summary>
		/// Request to read 8400 EKZ.
		/// </summary>
		public const byte CBootCmdReqEkz = 24;

		/// <summary>
		/// Request to check the firmware.
		/// </summary>
		public const byte CBootCmdReqCheckFw = 25;

		/// <summary>
		/// Request to read the last error.
		/// </summary>
		public const byte CBootCmdReqLastError = 26;

		/// <summary>
		/// Request to read memory.
		/// </summary>
		public const byte CBootCmdReqGetMem = 27;

		/// <summary>
		/// Request to write memory.
		/// </summary>
		public const byte CBootCmdReqSetMem = 28;

		/// <summary>
		/// Request to read the info addresses.
		/// </summary>
		public const byte CBootCmdReqInfoAdresses = 29;

		/// <summary>
		/// Request to start the erase of the internal flash.
		/// </summary>
		public const byte CBootCmdReqIntFlashErase = 49;

		/// <summary>
		/// Request to write the internal flash.
		/// </summary>
		public const byte CBootCmdReqIntFlashWrite = 53;

		/// <summary>
		/// Request to start the internal flash.
		/// </summary>
		public const byte CBootCmdReqIntFlashWriteStart = 54;

		/// <summary>
		/// Request to do the end internal flash write.
		/// </summary>
		public const byte CBootCmdReqIntFlashWriteEnd = 55;

		/// <summary>
		/// Request to erase the external flash.
		/// </summary>
		public const byte CBootCmdReqExtFlashErase = 65;

		/// <summary>
		/// Request to read the external flash.
		/// </summary>
		public const byte CBootCmdReqExtFlashRead = 67;

		/// <summary>
		/// Request to check the external flash.
		/// </summary>
		public const byte CBootCmdReqExtFlashCrc = 68;

		/// <summary>
		/// Request to write the external flash.
		/// </summary>
		public const byte CBootCmdReqExtFlashWrite = 69;

		/// <summary>
		/// Request to start the external flash.
		/// </summary>
		public const byte CBootCmdReqExtFlashWriteStart = 70;

		/// <summary>
		/// Request to do the end external flash write.
		/// </summary>
		public const byte CBootCmdReqExtFlashWriteEnd = 71;

		/// <summary>
		/// Request to read the lfw info.
		/// </summary>
		public const byte CommandLfwFwInfo = 81;

		/// <summary>
		/// Request to erase the lfw.
		/// </summary>
		public const byte CommandLfwFwErase = 82;

		/// <summary>
		/// Request to start lfw.
		/// </summary>
		public const byte CommandLfwFwStart = 83;

		/// <summary>
		/// Request to write lfw.
		/// </summary>
		public const byte CommandLfwFwWrite = 84;

		/// <summary>
		/// Request to end lfw.
		/// </summary>
		public const byte CommandLfwFwEnd = 85;

		/// <summary>
		/// Request the firmware download end to jump to the firmware.
		/// </summary>
		public const byte CBootCmdReqFwdlEnd = 97;

		/// <summary>
		/// Request to enter the boot mode.
		/// </summary>
		public const byte CBootCmdReqEnterBootModus = 225;

		/// <summary>
		/// Response with ACK type.
		/// </summary>
		public const byte CBootCmdRspAck = 160;

		/// <summary>
		/// Response with NACK type.
		/// </summary>
		public const byte CBootCmdRspNack = 161;

		/// <summary>
		/// Response with gateway type.
		/// </summary>
		public const byte CBootCmdRspGateWay = 162;

		/// <summary>
		/// Response with extended gateway type.
		/// </summary>
		public const byte CBootCmdRspGateWayEx = 163;

		/// <summary>
		/// Response with 8400 EKZ type.
		/// </summary>
		public const byte CBootCmdRspEkz = 176;

		/// <summary>
		/// Response with check FW type.
		/// </summary>
		public const byte CBootCmdRspCheckFw = 178;

		/// <summary>
		/// Response with last error type.
		/// </summary>
		public const byte CBootCmdRspLastError = 179;

		/// <summary>
		/// Response with GetMem type.
		/// </summary>
		public const byte CBootCmdRspGetMem = 180;

		/// <summary>
		/// Response with Inforadresses type.
		/// </summary>
		public const byte CBootCmdRspInfoAdresses = 181;

		/// <summary>
		/// Base address for the Internal Flash.
		/// </summary>
		public const uint CBootIntFlashBase = 0xC00000u;

		/// <summary>
		/// Base address for the External Flash.
		/// </summary>
		public const uint CBootExtFlashBase = 0x80000u;

		/// <summary>
		/// Offset from firmware start to LF info.
		/// </summary>
		public const uint CFwLoadUnitInfoOffset = 0x200u;

		/// <summary>
		/// Firmware magic.
		/// </summary>
		public const uint CFwMagic = 0x1A2B3C4Du;

		/// <summary>
		/// Internal firmware offset
		/// </summary>
		public const uint CIntFwOffset = 0x2000u;

		/// <summary>
		/// External firmware offset
		/// </summary>
		public const uint CExtFwOffset = 0x0u;

		/// <summary>
		/// Default value for unused values.
		/// </summary>
		public const uint CBootDefaultU32 = 0x01234567;

		/// <summary>
		/// No error
		/// </summary>
		public const int CBootErrorCodeNoError = 0;

		/// <summary>
		/// EEPROM - reception buffer transfer IR is not enabled
		/// </summary>
		public const int CBootErrorCodeEepromNoRxIr = 1;

		/// <summary>
		/// EEPROM ERROR - write
		/// </summary>
		public const int CBootErrorCodeEepromWrite = 2;

		/// <summary>
		/// EEPROM ERROR - read
		/// </summary>
		public const int CBootErrorCodeEepromRead = 3;

		/// <summary>
		/// EEPROM ERROR - write-in-process
		/// </summary>
		public const int CBootErrorCodeEepromWip = 4;

		/// <summary>
		/// EEPROM ERROR - init
		/// </summary>
		public const int CBootErrorCodeEepromInit = 5;

		/// <summary>
		/// ASC0 ERROR - transmit buffer transfer IR is not enabled
		/// </summary>
		public const int CBootErrorCodeAsc0NoTbIr = 6;

		/// <summary>
		/// ASC0 ERROR - reception buffer transfer IR is not enabled
		/// </summary>
		public const int CBootErrorCodeAsc0NoRxIr = 7;

		/// <summary>
		/// DIAG ASC ERROR - transmit buffer transfer IR is not enabled
		/// </summary>
		public const int CBootErrorCodeAscDiagNoTbIr = 8;

		/// <summary>
		/// DIAG ASC ERROR - reception buffer transfer IR is not enabled
		/// </summary>
		public const int CBootErrorCodeAscDiagNoRxIr = 9;

		/// <summary>
		/// DIAG ASC ERROR - default
		/// </summary>
		public const int CBootErrorCodeAscDiagDefault = 10;

		/// <summary>
		/// ERROR - Invalid Message Start Tag
		/// </summary>
		public const int CBootErrorCodeInvalidMsgStartTag = 11;

		/// <summary>
		/// ERROR - Wrong Message Type
		/// </summary>
		public const int CBootErrorCodeWrongMsgType = 12;

		/// <summary>
		/// ERROR - Default
		/// </summary>
		public const int CBootErrorCodeDefault = 13;

		/// <summary>
		/// FLASH ERROR - Int
		/// </summary>
		public const int CBootErrorCodeFlashInt = 14;

		/// <summary>
		/// FLASH ERROR - Int erase
		/// </summary>
		public const int CBootErrorCodeFlashIntErase = 15;

		/// <summary>
		/// FLASH ERROR - Int write
		/// </summary>
		public const int CBootErrorCodeFlashIntWrite = 16;

		/// <summary>
		/// FLASH ERROR - External
		/// </summary>
		public const int CBootErrorCodeFlashExt = 17;

		/// <summary>
		/// FLASH ERROR - External erase
		/// </summary>
		public const int CBootErrorCodeFlashExtErase = 18;

		/// <summary>
		/// FLASH ERROR - External write
		/// </summary>
		public const int CBootErrorCodeFlashExtWrite = 19;

		/// <summary>
		/// CHECK FW ERROR - Default
		/// </summary>
		public const int CBootErrorCodeCheckFw = 20;

		/// <summary>
		/// FW ERROR - Internal Magic
		/// </summary>
		public const int CBootErrorCodeFwIntMagic = 21;

		/// <summary>
		/// FW ERROR - Internal len
		/// </summary>
		public const int CBootErrorCodeFwIntLen = 22;

		/// <summary>
		/// FW ERROR - Internal checksum
		/// </summary>
		public const int CBootErrorCodeFwIntCksum = 23;

		/// <summary>
		/// FW ERROR - External Magic
		/// </summary>
		public const int CBootErrorCodeFwExtMagic = 24;

		/// <summary>
		/// FW ERROR - External len
		/// </summary>
		public const int CBootErrorCodeFwExtLen = 25;

		/// <summary>
		/// FW ERROR - External checksum
		/// </summary>
		public const int CBootErrorCodeFwExtCksum = 26;

		/// <summary>
		/// ERROR - Message format
		/// </summary>
		public const int CBootErrorCodeMsgFormat = 27;

		/// <summary>
		/// ERROR - Receive timeout
		/// </summary>
		public const int CBootErrorCodeRcvTimeout = 28;

		/// <summary>
		/// Information struct for the hardware boot information.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BootHwInfo
		{
			/// <summary>
			/// C-protocol: 32bit CPU ID
			/// </summary>
			public uint U32CpuId;

			/// <summary>
			/// C-Protocol: 32 bit int FLASH Size
			/// </summary>
			public uint U32IntFlashSize;

			/// <summary>
			/// C-Protocol: 32 bit Validity
			/// </summary>
			public uint U32InfoFromEeprom;
		}

		/// <summary>
		/// Struct with the adresses information.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BootInfoAdresses
		{
			/// <summary>
			/// C-Protocol: Pointer to Loader Information
			/// </summary>
			public uint PtLoaderInfo;

			/// <summary>
			/// C-Protocol: Parameter to Hardware Information
			/// </summary>
			public uint PtHwInfo;

			/// <summary>
			/// C-Protocol: Pointer to Internal FW Information
			/// </summary>
			public uint PtFwInfo;

			/// <summary>
			/// C-Protocol: Pointer to External FW Information
			/// </summary>
			public uint PtExtFwInfo;
		}

		/// <summary>
		/// Struct for the laoder information response.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BootLoaderInfo
		{
			/// <summary>
			/// Loader Version
			/// </summary>
			public uint VersionNr;

			/// <summary>
			/// Loader Build Nr
			/// </summary>
			public uint BuildNr;

			/// <summary>
			/// Sw Interface Id
			/// </summary>
			public uint SwInterfaceId;

			/// <summary>
			/// Hw Interface Id
			/// </summary>
			public uint HwInterfaceId;
		}
	}
}

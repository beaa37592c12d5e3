using System;

namespace Lanrovel.Implementations.Firmware
{
	/// <summary>
	/// Enum of Flags
	/// </summary>
	[Flags]
	public enum Flag : long
	{
		/// <summary>
		/// Flag 1
		/// </summary>
		IntFlashControlUnit = 0x1,

		/// <summary>
		/// Flag 2
		/// </summary>
		ExtFlashControlUnit = 0x2,

		/// <summary>
		/// Flag 3
		/// </summary>
		IntFlashBaseUnit = 0x4,

		/// <summary>
		/// Flag 4
		/// </summary>
		IntFlashSecondControlUnit = 0x8,

		/// <summary>
		/// Flag 5
		/// </summary>
		IntFlashMci1 = 0x10,

		/// <summary>
		/// Flag 6
		/// </summary>
		IntFlashMci2 = 0x20,

		/// <summary>
		/// Flag 7
		/// </summary>
		Bit7 = 0x40,

		/// <summary>
		/// Flag 8
		/// </summary>
		Bit8 = 0x80,

		/// <summary>
		/// Flag 9
		/// </summary>
		Bit9 = 0x100,

		/// <summary>
		/// Flag 10
		/// </summary>
		Bit10 = 0x200,

		/// <summary>
		/// Flag 11
		/// </summary>
		Bit11 = 0x400,

		/// <summary>
		/// Flag 12
		/// </summary>
		Format = 0x800,

		/// <summary>
		/// Flag 13
		/// </summary>
		Bit13 = 0x1000,

		/// <summary>
		/// Flag 14
		/// </summary>
		Bit14 = 0x2000,

		/// <summary>
		/// Flag15
		/// </summary>
		Bit15 = 0x4000,

		/// <summary>
		/// Flag 16
		/// </summary>
		Clear = 0x8000,

		/// <summary>
		/// Flag 17
		/// </summary>
		F17 = 0x10000,

		/// <summary>
		/// Flag 18
		/// </summary>
		F18 = 0x20000,

		/// <summary>
		/// Flag 19
		/// </summary>
		F19 = 0x40000,

		/// <summary>
		/// Flag 20
		/// </summary>
		F20 = 0x80000,

		/// <summary>
		/// Flag 21
		/// </summary>
		F21 = 0x100000,

		/// <summary>
		/// Flag 22
		/// </summary>
		F22 = 0x200000,

		/// <summary>
		/// Flag 23
		/// </summary>
		F23 = 0x400000,

		/// <summary>
		/// Flag 24
		/// </summary>
		F24 = 0x800000,

		/// <summary>
		/// Flag 25
		/// </summary>
		F25 = 0x1000000,

		/// <summary>
		/// Flag 26
		/// </summary>
		F26 = 0x2000000,

		/// <summary>
		/// Flag 27
		/// </summary>
		F27 = 0x4000000,

		/// <summary>
		/// Flag 28
		/// </summary>
		F28 = 0x8000000,

		/// <summary>
		/// Flag 29
		/// </summary>
		F29 = 0x10000000,

		/// <summary>
		/// Flag 30
		/// </summary>
		F30 = 0x20000000,

		/// <summary>
		/// Flag 31
		/// </summary>
		F31 = 0x40000000,

		/// <summary>
		/// Flag 32
		/// </summary>
		F32 = 0x80000000,

		/// <summary>
		/// Flag 33
		/// </summary>
		F33 = 0x100000000,

		/// <summary>
		/// Flag 34
		/// </summary>
		F34 = 0x200000000,

		/// <summary>
		/// Flag 35
		/// </summary>
		F35 = 0x400000000,

		/// <summary>
		/// Flag 36
		/// </summary>
		F36 = 0x800000000,

		/// <summary>
		/// Flag 37
		/// </summary>
		F37 = 0x1000000000,

		/// <summary>
		/// Flag 38
		/// </summary>
		F38 = 0x2000000000,

		/// <summary>
		/// Flag 39
		/// </summary>
		F39 = 0x4000000000,

		/// <summary>
		/// Flag 40
		/// </summary>
		F40 = 0x8000000000,

		/// <summary>
		/// Flag 41
		/// </summary>
		F41 = 0x10000000000,

		/// <summary>
		/// Flag 42
		/// </summary>
		F42 = 0x20000000000,

		/// <summary>
		/// Flag 43
		/// </summary>
		F43 = 0x40000000000,

		/// <summary>
		/// Flag 44
		/// </summary>
		F44 = 0x80000000000,

		/// <summary>
		/// Flag 45
		/// </summary>
		F45 = 0x100000000000,

		/// <summary>
		/// Flag 46
		/// </summary>
		F46 = 0x200000000000,

		/// <summary>
		/// Flag 47
		/// </summary>
		F47 = 0x400000000000,

		/// <summary>
		/// Flag 48
		/// </summary>
		F48 = 0x800000000000,

		/// <summary>
		/// Flag 49
		/// </summary>
		F49 = 0x1000000000000,

		/// <summary>
		/// Flag 50
		/// </summary>
		F50 = 0x2000000000000,

		/// <summary>
		/// Flag 51
		/// </summary>
		F51 = 0x4000000000000,

		/// <summary>
		/// Flag 52
		/// </summary>
		F52 = 0x8000000000000,

		/// <summary>
		/// Flag 53
		/// </summary>
		F53 = 0x10000000000000,

		/// <summary>
		/// Flag 54
		/// </summary>
		F54 = 0x20000000000000,

		/// <summary>
		/// Flag 55
		/// </summary>
		F55 = 0x40000000000000,

		/// <summary>
		/// Flag 56
		/// </summary>
		F56 = 0x80000000000000,

		/// <summary>
		/// Flag 57
		/// </summary>
		F57 = 0x100000000000000,

		/// <summary>
		/// Flag 58
		/// </summary>
		F58 = 0x200000000000000,

		/// <summary>
		/// Flag 59
		/// </summary>
		F59 = 0x400000000000000,

		/// <summary>
		/// Flag 60
		/// </summary>
		F60 = 0x800000000000000,

		/// <summary>
		/// Flag 61
		/// </summary>
		F61 = 0x1000000000000000,

		/// <summary>
		/// Flag 62
		/// </summary>
		F62 = 0x2000000000000000,

		/// <summary>
		/// Flag 63
		/// </summary>
		F63 = 0x4000000000000000,

		/// <summary>
		/// Flag 64
		/// </summary>
		F64 = unchecked((long)0x8000000000000000)
	}

}

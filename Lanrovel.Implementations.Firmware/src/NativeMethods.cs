// Used for Native calls
namespace Lanrovel.Implementations.Firmware
{
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Calls with access to native INI-Files
	/// </summary>
	internal class NativeMethods
	{
		/// <summary>
		/// Native Parameter for WritePrivateProfileString 
		/// </summary>
		/// <param name="section">
		/// Name of the Section
		/// </param>
		/// <param name="key">
		/// Name of the key
		/// </param>
		/// <param name="val">
		/// Value
		/// </param>
		/// <param name="filePath">
		/// Path of the INI-File
		/// </param>
		/// <returns>
		/// True if Succeeded
		/// </returns>
		[DllImport("kernel32", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		internal static extern int WritePrivateProfileString([MarshalAs(UnmanagedType.LPStr)] string section, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string val, [MarshalAs(UnmanagedType.LPStr)] string filePath);

		/// <summary>
		/// Native Parameter of GetPrivateProfileString
		/// </summary>
		/// <param name="section">
		/// Name of the Section
		/// </param>
		/// <param name="key">
		/// Name of the key
		/// </param>
		/// <param name="def">
		/// defualt Value
		/// </param>
		/// <param name="retVal">
		/// Return Value
		/// </param>
		/// <param name="size">
		/// Size of the return value
		/// </param>
		/// <param name="filePath">
		/// Path to the Ini File
		/// </param>
		/// <returns>
		/// Call Succeeded
		/// </returns>
		[DllImport("kernel32", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
		internal static extern int GetPrivateProfileString([MarshalAs(UnmanagedType.LPStr)] string section, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string def, StringBuilder retVal, int size, [MarshalAs(UnmanagedType.LPStr)] string filePath);
	}
}

namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;

	using Engineering.Firmware.Contracts.Model;

	/// <summary>
	/// The comment of a binary lfw file, UTF-8 text padded with zeros. Lines "Variant=...",
	/// "Version=..." and "Content=..." (decimal, or hexadecimal after "0x") give the extended data;
	/// the other lines are the comment itself. Without such a line the variant and version from the
	/// product code stand, and the content is 0.
	/// </summary>
	public class ExtendedCommentData
	{
		public ExtendedCommentData(byte[] comment, string fwVersion, string variant, TargetType targetType)
		{
			this.VariantName = variant;
			this.FullVersion = fwVersion;

			var commentLines = new List<string>();
			string text = comment == null ? string.Empty : Encoding.UTF8.GetString(comment).TrimEnd('\0');
			foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				int separator = line.IndexOf('=');
				string key = separator < 0 ? string.Empty : line.Substring(0, separator).Trim();
				string value = separator < 0 ? string.Empty : line.Substring(separator + 1).Trim();
				switch (key)
				{
					case "Variant":
						this.VariantName = value;
						break;
					case "Version":
						this.FullVersion = value;
						break;
					case "Content":
						this.Content = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
							? ushort.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
							: ushort.Parse(value, CultureInfo.InvariantCulture);
						break;
					default:
						commentLines.Add(line);
						break;
				}
			}

			this.Comment = string.Join(Environment.NewLine, commentLines);
		}

		public string VariantName { get; }

		public string FullVersion { get; }

		public string Comment { get; }

		/// <summary>The parts of the device the firmware is for, as <see cref="Flag"/> bits.</summary>
		public ushort Content { get; }
	}
}

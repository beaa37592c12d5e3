namespace Lanrovel.Implementations.Firmware
{
	using System;
	using System.ComponentModel;
	using System.Linq;

	using Engineering;

	/// <summary>
	/// The "name=value" lines of a firmware file's extended comment, which carry the settings of a
	/// family's download: numbers decimal or hexadecimal after "0x", lists separated by commas. A
	/// name may stand more than once.
	/// </summary>
	internal class CommentValues
	{
		private readonly ILookup<string, string> values;

		public CommentValues(string comment)
		{
			this.values = comment.Split('\n')
				.Select(line => line.Split(new[] { '=' }, 2))
				.Where(pair => pair.Length == 2)
				.ToLookup(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
		}

		public static T Convert<T>(string text)
		{
			return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text.Trim());
		}

		/// <summary>The first value of the name, or the default when it has none.</summary>
		public T Get<T>(string name, T defaultValue)
		{
			string text = this.values[name].FirstOrDefault();
			return text == null ? defaultValue : Convert<T>(text);
		}

		/// <summary>Every value of the name, in the order of the lines.</summary>
		public string[] GetAll(string name)
		{
			return this.values[name].ToArray();
		}

		/// <summary>The comma separated list of the name, or of the default text when it has none.</summary>
		public ReadOnlyCollection<T> GetList<T>(string name, string defaultText)
		{
			return new ReadOnlyCollection<T>(this.Get(name, defaultText).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Convert<T>));
		}
	}
}

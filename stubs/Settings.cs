// Stand-in for Xam.Plugins.Settings, which the registry does not serve: the calls that
// MainPageModel makes, kept as key=value lines in a file in the local application-data folder.
using System;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
	public interface ISettings
	{
		string GetValueOrDefault(string key, string defaultValue);
		bool AddOrUpdateValue(string key, string value);
	}
}

namespace Plugin.Settings
{
	public class CrossSettings : ISettings
	{
		public static ISettings Current { get; } = new CrossSettings();

		static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MotionSource.settings");
		static string[] Lines => File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];

		public string GetValueOrDefault(string key, string defaultValue)
		{
			return Lines.Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).DefaultIfEmpty(defaultValue).First();
		}

		public bool AddOrUpdateValue(string key, string value)
		{
			File.WriteAllLines(FilePath, Lines.Where(l => !l.StartsWith(key + "=")).Append(key + "=" + value));
			return true;
		}
	}
}

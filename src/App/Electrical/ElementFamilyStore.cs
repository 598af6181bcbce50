/*
 * Keeps one process-wide ElementFamilyConfig, read from a per-user JSON file on first use and
 * replaced by each Save. Every I/O or format error is swallowed, so a missing or unreadable file
 * just yields an empty config.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace App.Electrical
{
    public static class ElementFamilyStore
    {
		private static ElementFamilyConfig current;

		private static string GetConfigPath()
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVo", "Config");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, "elemento_familias.json");
		}

		/// <summary>
		/// Returns the cached instance itself, so changes made to it reach later callers even
		/// without Save; edit a Clone to avoid that.
		/// </summary>
		public static ElementFamilyConfig Current()
		{
			if (current == null)
			{
				current = Load() ?? new ElementFamilyConfig();
			}
			return current;
		}

		public static void Save(ElementFamilyConfig config)
		{
			if (config == null)
			{
				config = new ElementFamilyConfig();
			}
			// The config is cached before writing, so a failed write still leaves the new config
			// in memory.
			current = config;
			try
			{
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ElementFamilyConfig));
				using FileStream stream = File.Create(GetConfigPath());
				dataContractJsonSerializer.WriteObject(stream, config);
			}
			catch
			{
			}
		}

		private static ElementFamilyConfig Load()
		{
			try
			{
				string path = GetConfigPath();
				if (!File.Exists(path))
				{
					return null;
				}
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ElementFamilyConfig));
				using FileStream stream = File.OpenRead(path);
				return (ElementFamilyConfig)dataContractJsonSerializer.ReadObject(stream);
			}
			catch
			{
				return null;
			}
		}
    }
}

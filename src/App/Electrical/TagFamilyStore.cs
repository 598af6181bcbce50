/*
 * Caches one TagFamilyConfig loaded lazily from a per-user JSON file, replaces it on Save, and
 * resolves a tag slot to a name and code. Read and write errors are swallowed, leaving either an
 * empty config or the unsaved in-memory one.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace App.Electrical
{
    public static class TagFamilyStore
    {
		private static TagFamilyConfig current;

		/// <summary>
		/// Creates the folder on every call, reads included; ElementFamilyStore uses this same
		/// folder under another file name.
		/// </summary>
		private static string GetConfigPath()
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVo", "Config");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, "tag_familias.json");
		}

		public static TagFamilyConfig Current()
		{
			if (current == null)
			{
				current = Load() ?? new TagFamilyConfig();
			}
			return current;
		}

		public static void Save(TagFamilyConfig config)
		{
			if (config == null)
			{
				config = new TagFamilyConfig();
			}
			current = config;
			try
			{
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(TagFamilyConfig));
				using FileStream stream = File.Create(GetConfigPath());
				dataContractJsonSerializer.WriteObject(stream, config);
			}
			catch
			{
			}
		}

		private static TagFamilyConfig Load()
		{
			try
			{
				string path = GetConfigPath();
				if (!File.Exists(path))
				{
					return null;
				}
				DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(TagFamilyConfig));
				using FileStream stream = File.OpenRead(path);
				return (TagFamilyConfig)dataContractJsonSerializer.ReadObject(stream);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Only a complete reference is used, and its values are trimmed; for example, Name ' Tag '
		/// with Code 'A' gives 'Tag' and 'A', while a blank Code returns both defaults as passed.
		/// </summary>
		public static void ResolveTags(FamilyReference reference, string defaultName, string defaultCode, out string name, out string code)
		{
			if (reference != null && reference.IsComplete())
			{
				name = reference.Name.Trim();
				code = reference.Code.Trim();
			}
			else
			{
				name = defaultName;
				code = defaultCode;
			}
		}
    }
}

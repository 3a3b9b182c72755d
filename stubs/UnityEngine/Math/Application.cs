// Stand-in for UnityEngine (Unity engine): Application (a player build), SystemInfo, LayerMask, JsonUtility.
using System;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class Application
	{
		// Set by Quit; the start ends the run when it sees it. CancelQuit (from OnApplicationQuit) clears it.
		public static bool quitRequested;

		public static bool isEditor { get { return false; } }

		// GAME_DATA_PATH from the environment, else ./GameData; created on demand.
		public static string persistentDataPath
		{
			get
			{
				string p = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
				if (string.IsNullOrEmpty(p)) p = Path.Combine(Directory.GetCurrentDirectory(), "GameData");
				Directory.CreateDirectory(p);
				return p;
			}
		}

		public static void Quit() { quitRequested = true; }
		public static void CancelQuit() { quitRequested = false; }
	}

	public static class SystemInfo
	{
		public static bool supportsInstancing = true;
	}

	public struct LayerMask
	{
		static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

		public static int NameToLayer(string layerName) { return Array.IndexOf(builtin, layerName); }
	}

	// Public fields only, as Unity serializes them.
	public static class JsonUtility
	{
		static readonly JsonSerializerOptions opts = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };

		public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), opts); }
		public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, opts); }
	}
}

// Stand-in for UnityEngine (Unity engine): Debug (logs to standard error) and Gizmos (nothing is drawn).
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static bool developerConsoleVisible;

		public static void Log(object message) { Console.Error.WriteLine(message); }
		public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
		public static void DrawLine(Vector3 start, Vector3 end, Color? color = null, float duration = 0f) { }
	}

	public static class Gizmos
	{
		public static Color color;
		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}
}

// Stand-in for Unity's engine API: only the members that ElvoTix.cs uses, outside the Unity editor and player.
using System;

namespace UnityEngine
{
	public static class Application
	{
		// The code runs as a built player would, not in the editor.
		public static bool isEditor { get { return false; } }
	}

	public static class Debug
	{
		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}
}

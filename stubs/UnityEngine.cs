// Stand-in for Unity's UnityEngine assembly: only the members the mod calls, plain. Not Unity.
using System;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour
	{
		public string name;

		/// <summary>
		/// This writes to the console so that Frame can capture it, whereas Unity's print goes to
		/// the log through Debug.Log.
		/// </summary>
		public static void print(object message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// This calls only this object's method and skips it silently if there is none. Unity calls
		/// it on every component of the GameObject and its children, and by default logs an error
		/// when nothing receives it.
		/// </summary>
		public void BroadcastMessage(string methodName)
		{
			GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
		}

		public override string ToString()
		{
			return name;
		}
	}

	public struct Vector2
	{
		public float x, y;
	}

	public struct Vector3
	{
		public float x, y, z;
		public static Vector3 zero = new Vector3(0, 0, 0);

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b)
		{
			return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3 operator *(Vector3 a, float d)
		{
			return new Vector3(a.x * d, a.y * d, a.z * d);
		}
	}

	public struct Quaternion
	{
		public float x, y, z, w;
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public class Transform
	{
		public Quaternion rotation;
	}

	public class AnimationState
	{
		public bool enabled;
		public float normalizedTime, speed, weight;
	}

	public class Animation
	{
		public AnimationState state = new AnimationState();

		/// <summary>
		/// This returns the same state for any name, whereas Unity gives null for a clip the
		/// Animation does not have.
		/// </summary>
		public AnimationState this[string name]
		{
			get { return state; }
		}
	}

	public static class Random
	{
		public static System.Random source = new System.Random();

		static float Next()
		{
			return (float)source.NextDouble();
		}

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do v = new Vector3(Next() * 2 - 1, Next() * 2 - 1, Next() * 2 - 1);
				while (v.x * v.x + v.y * v.y + v.z * v.z > 1);
				return v;
			}
		}

		public static Vector3 onUnitSphere
		{
			get
			{
				Vector3 v = insideUnitSphere;
				return v * (1 / MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z));
			}
		}

		public static Quaternion rotation
		{
			get
			{
				float u = Next(), a = Next() * 2 * MathF.PI, b = Next() * 2 * MathF.PI;
				return new Quaternion { x = MathF.Sqrt(1 - u) * MathF.Sin(a), y = MathF.Sqrt(1 - u) * MathF.Cos(a), z = MathF.Sqrt(u) * MathF.Sin(b), w = MathF.Sqrt(u) * MathF.Cos(b) };
			}
		}
	}

	public static class Mathf
	{
		public static float Min(float a, float b)
		{
			return Math.Min(a, b);
		}
	}

	public static class Time
	{
		public static float fixedDeltaTime = 0.02f;
	}

	public static class Screen
	{
		/// <summary>
		/// The screen size is fixed here, whereas Unity reports the actual screen size.
		/// </summary>
		public static int width = 1280, height = 720;
	}

	public enum KeyCode
	{
		None, RightShift
	}

	public static class Input
	{
		public static KeyCode keyDown;

		public static bool GetKeyDown(KeyCode key)
		{
			return key == keyDown;
		}
	}

	#region GUI drawn as text

	public class GUIStyle
	{
	}

	public class GUISkin
	{
		public GUIStyle window = new GUIStyle(), button = new GUIStyle(), scrollView = new GUIStyle();
	}

	public class GUILayoutOption
	{
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);

		public static void DragWindow()
		{
		}
	}

	public static class GUILayout
	{
		public static string pressed;

		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
		{
			Console.WriteLine(text);
			func(id);
			return screenRect;
		}

		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
		{
			return Window(id, screenRect, func, text, options);
		}

		public static void Label(string text)
		{
			Console.WriteLine(text);
		}

		public static bool Button(string text)
		{
			Console.WriteLine("[" + text + "]");
			if (text != pressed)
				return false;
			pressed = null;
			return true;
		}

		public static bool Button(string text, GUIStyle style)
		{
			return Button(text);
		}

		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
		{
			return scrollPosition;
		}

		public static void EndScrollView()
		{
		}

		public static void BeginVertical(GUIStyle style)
		{
		}

		public static void EndVertical()
		{
		}

		public static GUILayoutOption Width(float width)
		{
			return new GUILayoutOption();
		}

		public static GUILayoutOption Height(float height)
		{
			return new GUILayoutOption();
		}

		public static GUILayoutOption MinWidth(float width)
		{
			return new GUILayoutOption();
		}

		public static GUILayoutOption MinHeight(float height)
		{
			return new GUILayoutOption();
		}
	}

	#endregion
}

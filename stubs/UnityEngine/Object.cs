// Stand-in for the game engine's UnityEngine assembly: objects, components and the frame loop,
// with only the members that the plug-in calls. No scenes and no rendering. Engine is the host's
// part, which the real engine does itself: it runs frames and taps the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool m_Destroyed;

		/// <summary>
		/// The first live component that is an instance of type, or null.
		/// </summary>
		public static Object FindObjectOfType(Type type)
		{
			foreach (var component in Engine.LiveComponents())
			{
				if (type.IsInstanceOfType(component))
				{
					return component;
				}
			}
			return null;
		}

		public static void DestroyImmediate(Object obj)
		{
			if (obj != null)
			{
				obj.Destroy();
			}
		}

		/// <summary>
		/// There are no scenes to load, so every object already lives on.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
		}

		internal virtual void Destroy()
		{
			m_Destroyed = true;
		}

		/// <summary>
		/// As in the engine, a destroyed object compares equal to null.
		/// </summary>
		public static bool operator ==(Object a, Object b)
		{
			var aNull = ReferenceEquals(a, null) || a.m_Destroyed;
			var bNull = ReferenceEquals(b, null) || b.m_Destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return base.Equals(other);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> s_Live = new List<GameObject>();
		internal readonly List<Component> m_Components = new List<Component>();

		public GameObject()
		{
			s_Live.Add(this);
		}

		/// <summary>
		/// Creates the component and calls its Awake at once.
		/// </summary>
		public T AddComponent<T>() where T : Component
		{
			var component = (T) Activator.CreateInstance(typeof(T), true);
			component.gameObject = this;
			m_Components.Add(component);
			component.SendMessage("Awake");
			return component;
		}

		internal override void Destroy()
		{
			base.Destroy();
			s_Live.Remove(this);
			foreach (var component in m_Components.ToArray())
			{
				component.Destroy();
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		internal override void Destroy()
		{
			base.Destroy();
			gameObject.m_Components.Remove(this);
		}

		/// <summary>
		/// Calls the named parameterless method, private ones of base classes too; an exception
		/// is logged, as the engine does.
		/// </summary>
		internal void SendMessage(string methodName)
		{
			for (var type = GetType(); type != typeof(Component); type = type.BaseType)
			{
				var method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
				if (method != null)
				{
					try
					{
						method.Invoke(this, null);
					}
					catch (TargetInvocationException ex)
					{
						Debug.LogError(ex.InnerException);
					}
					return;
				}
			}
		}
	}

	public class MonoBehaviour : Component
	{
		internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

		/// <summary>
		/// Runs the routine at once up to its first yield; the frames run the rest.
		/// </summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(routine);
			if (!coroutine.Step())
			{
				m_Coroutines.Add(coroutine);
			}
			return coroutine;
		}
	}

	/// <summary>
	/// A yield of null waits for the next frame; a yield of another Coroutine waits until it ends.
	/// </summary>
	public sealed class Coroutine
	{
		readonly IEnumerator m_Routine;
		Coroutine m_WaitingFor;
		bool m_Done;

		internal Coroutine(IEnumerator routine)
		{
			m_Routine = routine;
		}

		/// <summary>
		/// Resumes the routine when it is not waiting; true once it has ended.
		/// </summary>
		internal bool Step()
		{
			try
			{
				while (!m_Done && (m_WaitingFor == null || m_WaitingFor.m_Done))
				{
					m_Done = !m_Routine.MoveNext();
					m_WaitingFor = m_Done ? null : m_Routine.Current as Coroutine;
					if (m_WaitingFor == null)
					{
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
				m_Done = true;
			}
			return m_Done;
		}
	}

	/// <summary>
	/// The host's part: what the engine does between the game's calls.
	/// </summary>
	public static class Engine
	{
		/// <summary>
		/// One frame: Update of every live component, then their coroutines, then OnGUI, which
		/// sees a tap made since the last frame.
		/// </summary>
		public static void RunFrame()
		{
			foreach (var component in LiveComponents())
			{
				if (!component.m_Destroyed)
				{
					component.SendMessage("Update");
				}
			}
			foreach (var component in LiveComponents())
			{
				var behaviour = component as MonoBehaviour;
				if (behaviour != null && !behaviour.m_Destroyed)
				{
					foreach (var coroutine in behaviour.m_Coroutines.ToArray())
					{
						if (coroutine.Step())
						{
							behaviour.m_Coroutines.Remove(coroutine);
						}
					}
				}
			}
			foreach (var component in LiveComponents())
			{
				if (!component.m_Destroyed)
				{
					component.SendMessage("OnGUI");
				}
			}
			GUI.s_Tapped = false;
		}

		/// <summary>
		/// Taps the screen at x, y (from the top left) in the next frame.
		/// </summary>
		public static void Tap(float x, float y)
		{
			GUI.s_TapX = x;
			GUI.s_TapY = y;
			GUI.s_Tapped = true;
		}

		internal static List<Component> LiveComponents()
		{
			var components = new List<Component>();
			foreach (var gameObject in GameObject.s_Live.ToArray())
			{
				components.AddRange(gameObject.m_Components);
			}
			return components;
		}
	}
}

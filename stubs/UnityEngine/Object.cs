// Stand-in for the Unity engine (not Unity itself): objects, GameObjects, components and the
// message calls that Unity makes on them, with a frame loop that a host runs by hand.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public string name { get; set; }
		public HideFlags hideFlags { get; set; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null) || a.destroyed;
			bool bNull = ReferenceEquals(b, null) || b.destroyed;
			return (aNull && bNull) || (!aNull && !bNull && ReferenceEquals(a, b));
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }
		public override bool Equals(object other) { return ReferenceEquals(this, other); }
		public override int GetHashCode() { return base.GetHashCode(); }

		/// <summary>
		/// Destruction happens at once in this stub, unlike Unity, which delays Destroy until the
		/// end of the current frame.
		/// </summary>
		public static void Destroy(Object obj) { DestroyImmediate(obj); }
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }
		public static void DestroyImmediate(Object obj)
		{
			if (obj == null) { return; }
			obj.OnDestroyObject();
			obj.destroyed = true;
		}
		public static void DontDestroyOnLoad(Object target) { }
		internal virtual void OnDestroyObject() { }
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
		internal override void OnDestroyObject() { gameObject.RemoveComponent(this); }
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// Setting enabled here sends neither OnEnable nor OnDisable, unlike Unity; it only decides
		/// whether Engine.RunFrame includes the behaviour.
		/// </summary>
		public bool enabled { get; set; } = true;
	}

	public class Coroutine
	{
		internal IEnumerator routine;
		internal int lastFrame;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;
		internal List<Coroutine> coroutines = new List<Coroutine>();

		/// <summary>Runs the routine to its first yield; the rest follows frame by frame after Update.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var co = new Coroutine { routine = routine, lastFrame = Engine.frameCount };
			if (routine.MoveNext()) { coroutines.Add(co); }
			return co;
		}
		public void StopCoroutine(IEnumerator routine) { coroutines.RemoveAll(c => c.routine == routine); }

		internal void StepCoroutines()
		{
			foreach (var co in coroutines.ToArray())
			{
				if (co.lastFrame >= Engine.frameCount || !coroutines.Contains(co)) { continue; }
				co.lastFrame = Engine.frameCount;
				// The yielded value is never read, so every yield resumes on the next frame,
				// unlike Unity, where WaitForSeconds and similar instructions wait longer.
				if (!co.routine.MoveNext()) { coroutines.Remove(co); }
			}
		}

		/// <summary>Calls a message by name on the most derived type that declares it, private or not.</summary>
		internal void SendMessage(string message)
		{
			for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
				if (method != null) { method.Invoke(this, null); return; }
			}
		}

		internal override void OnDestroyObject()
		{
			if (awoken) { SendMessage("OnDestroy"); }
			Engine.live.Remove(this);
			base.OnDestroyObject();
		}
	}

	public sealed class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();
		public bool activeSelf { get; private set; } = true;

		public GameObject(string name) { this.name = name; }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(System.Type type)
		{
			foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				if (GetComponent(require.m_Type) == null) { AddComponent(require.m_Type); }
			}
			var component = (Component)System.Activator.CreateInstance(type);
			component.gameObject = this;
			components.Add(component);
			if (activeSelf && component is MonoBehaviour mb) { Engine.Wake(mb); }
			return component;
		}

		public T GetComponent<T>() where T : class { return GetComponent(typeof(T)) as T; }
		public Component GetComponent(System.Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c)); }
		internal void RemoveComponent(Component component) { components.Remove(component); }

		public void SetActive(bool value)
		{
			if (activeSelf == value) { return; }
			activeSelf = value;
			foreach (var mb in components.OfType<MonoBehaviour>().ToArray())
			{
				if (value) { Engine.Wake(mb); } else if (mb.awoken) { mb.SendMessage("OnDisable"); }
			}
		}

		internal override void OnDestroyObject()
		{
			foreach (var c in components.ToArray()) { DestroyImmediate(c); }
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
		public static ScriptableObject CreateInstance(System.Type type)
		{
			var so = (ScriptableObject)System.Activator.CreateInstance(type);
			so.Enable();
			return so;
		}
		internal void Enable()
		{
			GetType().GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(this, null);
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
	}

	/// <summary>The host's player loop: each RunFrame call is one frame over the live, active behaviours.</summary>
	public static class Engine
	{
		internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		internal static int frameCount;
		private static readonly Stopwatch clock = Stopwatch.StartNew();
		private static double lastFrameTime;

		internal static void Wake(MonoBehaviour mb)
		{
			if (!mb.awoken)
			{
				mb.awoken = true;
				live.Add(mb);
				mb.SendMessage("Awake");
			}
			if (!mb.destroyed && mb.gameObject.activeSelf) { mb.SendMessage("OnEnable"); }
		}

		public static void RunFrame()
		{
			frameCount++;
			double now = clock.Elapsed.TotalSeconds;
			Time.deltaTime = (float)(now - lastFrameTime);
			lastFrameTime = now;
			foreach (var mb in Active()) { if (!mb.started) { mb.started = true; mb.SendMessage("Start"); } }
			foreach (var mb in Active()) { mb.SendMessage("Update"); }
			foreach (var mb in Active()) { mb.StepCoroutines(); }
			foreach (var mb in Active()) { mb.SendMessage("LateUpdate"); }
			// This stub sends OnPostRender to every active behaviour, while Unity sends it only to
			// scripts attached to cameras.
			foreach (var mb in Active()) { mb.SendMessage("OnPostRender"); }
		}

		private static IEnumerable<MonoBehaviour> Active()
		{
			return live.ToArray().Where(mb => !mb.destroyed && mb.enabled && mb.gameObject.activeSelf);
		}
	}
}

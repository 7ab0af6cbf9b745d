// Stand-in for UnityEngine's objects and player loop, written for this project: only what src/ and example/ call.
// Engine and the prefab constructor of GameObject are the host's part: they stand in for the scene and the editor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool destroyed;

		// as in Unity, a destroyed object compares equal to null
		public static bool operator ==(Object a, Object b)
		{
			bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
			return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		// a live copy: every component a new instance of its type with its public fields copied, then Awake
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
		{
			GameObject copy = new GameObject(original.name) { layer = original.layer };
			copy.SetActive(false);
			copy.transform.position = position;
			copy.transform.rotation = rotation;

			foreach (Component component in original.components)
			{
				Component clone = (Component)Activator.CreateInstance(component.GetType());
				// Only public fields are copied, and by reference; Unity also copies serialized
				// private fields and gives the copy its own arrays.
				foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					field.SetValue(clone, field.GetValue(component));
				}
				copy.Attach(clone);
			}

			copy.SetActive(original.activeSelf);
			return copy;
		}

		// the object goes at the end of the frame
		public static void Destroy(Object obj)
		{
			if (obj is not null && !Engine.destroyQueue.Contains(obj))
			{
				Engine.destroyQueue.Add(obj);
			}
		}

		public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Component
		{
			return GameObject.scene.Where(go => includeInactive || go.activeSelf)
				.SelectMany(go => go.components.OfType<T>()).ToArray();
		}
	}

	public class GameObject : Object
	{
		internal static readonly List<GameObject> scene = new();
		internal readonly List<Component> components = new();
		readonly bool inScene;

		public int layer;
		public readonly Transform transform;
		public bool activeSelf { get; private set; } = true;

		public GameObject(string name) : this(name, false)
		{
		}

		// stand-in only: a prefab stays outside the scene, gets no messages and is not found
		public GameObject(string name, bool prefab)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			inScene = !prefab;
			if (inScene)
			{
				scene.Add(this);
			}
		}

		public static GameObject Find(string name)
		{
			return scene.FirstOrDefault(go => go.activeSelf && go.name == name);
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			Attach(component);
			return component;
		}

		internal void Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			if (inScene && activeSelf)
			{
				Awake(component);
			}
		}

		public void SetActive(bool value)
		{
			activeSelf = value;
			if (inScene && value)
			{
				components.ToList().ForEach(Awake);
			}
		}

		public void SendMessage(string methodName)
		{
			// A message no component has goes unnoticed here, whereas Unity logs an error by
			// default.
			components.ToList().ForEach(component => Engine.Send(component, methodName));
		}

		static void Awake(Component component)
		{
			if (component is MonoBehaviour behaviour && !behaviour.awoken)
			{
				behaviour.awoken = true;
				Engine.Send(component, "Awake");
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class Transform : Component
	{
		public Vector3 position;
		/// <summary>
		/// Kept apart from rotation here; in Unity forward follows rotation.
		/// </summary>
		public Vector3 forward = new Vector3(0, 0, 1);
		public Quaternion rotation = Quaternion.identity;
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;
	}

	public class ScriptableObject : Object
	{
	}

	public class Texture2D : Object
	{
	}

	public class Material : Object
	{
	}

	public class MeshRenderer : Component
	{
		public Material[] materials;
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public class MeshCollider : Component
	{
		public Mesh sharedMesh;
	}

	// stand-in only: the host's side of the player loop
	public static class Engine
	{
		internal static readonly List<Object> destroyQueue = new();

		// one frame: Start where it is due, Update, LateUpdate on active objects, then the frame's Destroy calls
		public static void RunFrame()
		{
			GameObject[] objects = GameObject.scene.ToArray();
			foreach (string message in new[] { "Start", "Update", "LateUpdate" })
			{
				foreach (GameObject go in objects)
				{
					foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>().ToArray())
					{
						if (!go.activeSelf || !behaviour.awoken || behaviour.started == (message == "Start"))
						{
							continue;
						}
						behaviour.started = true;
						Send(behaviour, message);
					}
				}
			}

			foreach (GameObject go in destroyQueue.OfType<GameObject>().ToList())
			{
				go.components.OfType<MonoBehaviour>().Where(b => b.awoken).ToList().ForEach(b => Send(b, "OnDestroy"));
				GameObject.scene.Remove(go);
			}
			// A destroyed component stays in its object's list and still gets messages here; Unity
			// removes it.
			destroyQueue.ForEach(obj => obj.destroyed = true);
			destroyQueue.Clear();
			Input.down.Clear();
		}

		// an empty scene, no key held
		public static void Reset()
		{
			GameObject.scene.Clear();
			destroyQueue.Clear();
			Input.held.Clear();
			Input.down.Clear();
		}

		// a message method is called by name; an exception in it is logged and the frame goes on, as in Unity
		internal static void Send(Component component, string message)
		{
			MethodInfo method = component.GetType().GetMethod(message,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
			try
			{
				method?.Invoke(component, null);
			}
			catch (TargetInvocationException e)
			{
				Console.Error.WriteLine(e.InnerException);
			}
		}
	}
}

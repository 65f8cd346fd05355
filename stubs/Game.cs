// Stand-in for the game's assembly: only the members the mod calls, plain. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public delegate void Callback();

public class KSPField : Attribute
{
	public bool isPersistant, guiActive;
	public string guiName, guiUnits;
}

public class KSPEvent : Attribute
{
	public string name, guiName;
	public bool active, guiActive;
}

public class KSPAction : Attribute
{
	public string name, guiName;

	public KSPAction(string name)
	{
		this.name = name;
	}
}

public class KSPActionParam
{
}

public class KSPAddon : Attribute
{
	public enum Startup
	{
		Flight
	}

	public Startup startup;
	public bool once;

	public KSPAddon(Startup startup, bool once)
	{
		this.startup = startup;
		this.once = once;
	}
}

public enum GameScenes
{
	LOADING, FLIGHT
}

public static class HighLogic
{
	public static GameScenes LoadedScene;
	public static GUISkin Skin = new GUISkin();
}

public static class FlightGlobals
{
	public static List<Vessel> Vessels = new List<Vessel>();
	public static Vessel ActiveVessel;
}

public static class Planetarium
{
	public static double UT;

	public static double GetUniversalTime()
	{
		return UT;
	}
}

public static class RenderingManager
{
	public static List<KeyValuePair<int, Callback>> postDrawQueue = new List<KeyValuePair<int, Callback>>();

	public static void AddToPostDrawQueue(int queueSpot, Callback drawFunction)
	{
		postDrawQueue.Add(new KeyValuePair<int, Callback>(queueSpot, drawFunction));
	}
}

public static class OrbitPhysicsManager
{
	/// <summary>
	/// This does nothing in this stub, whereas in KSP it keeps vessels packed for the given number
	/// of frames.
	/// </summary>
	public static void HoldVesselUnpack(int frames)
	{
	}
}

#region Parts and modules

public class BaseEvent
{
	public bool active;
	public Action Invoke;
}

public class BaseField
{
	public FieldInfo field;
	public KSPField attribute;

	public T GetValue<T>(object host)
	{
		return (T)field.GetValue(host);
	}
}

public class PartModule : MonoBehaviour
{
	public enum StartState
	{
		None, Flying
	}

	public Part part;
	public Dictionary<string, BaseEvent> Events = new Dictionary<string, BaseEvent>();
	public Dictionary<string, BaseField> Fields = new Dictionary<string, BaseField>();

	public Vessel vessel
	{
		get { return part.vessel; }
	}

	public string moduleName
	{
		get { return GetType().Name; }
	}

	public PartModule()
	{
		foreach (MethodInfo method in GetType().GetMethods())
			foreach (KSPEvent e in method.GetCustomAttributes<KSPEvent>())
				Events[e.name] = new BaseEvent { active = e.active, Invoke = method.CreateDelegate<Action>(this) };
		foreach (FieldInfo field in GetType().GetFields())
			foreach (KSPField f in field.GetCustomAttributes<KSPField>())
				Fields[field.Name] = new BaseField { field = field, attribute = f };
	}

	public virtual void OnStart(StartState state)
	{
	}

	public virtual void OnFixedUpdate()
	{
	}
}

public class ModuleDeployableSolarPanel : PartModule
{
	[KSPField(isPersistant = true)]
	public string stateString = "RETRACTED";
	[KSPField]
	public bool isBreakable;

	public void breakPanels()
	{
		stateString = "BROKEN";
	}
}

public class PartResource
{
	public string resourceName;
	public double amount, maxAmount;
}

public class PartResourceList : List<PartResource>
{
	public PartResource this[string name]
	{
		get { return Find(r => r.resourceName == name); }
	}
}

public class Part : MonoBehaviour
{
	public Vessel vessel;
	public bool active;
	public PartResourceList Resources = new PartResourceList();
	public List<PartModule> Modules = new List<PartModule>();
	Dictionary<string, Animation> animations = new Dictionary<string, Animation>();

	/// <summary>
	/// In this stub the request takes from every part of the vessel in list order and ignores
	/// resource flow rules, which KSP applies. For example, a demand of 12 with parts holding 5 and
	/// 10 takes 5 and then 7, returns 12 and leaves 0 and 3.
	/// </summary>
	public double RequestResource(string resourceName, double demand)
	{
		double got = 0;
		foreach (PartResource resource in vessel.parts.Select(p => p.Resources[resourceName]).Where(r => r != null))
		{
			double take = Math.Min(resource.amount, demand - got);
			resource.amount -= take;
			got += take;
		}
		return got;
	}

	public void force_activate()
	{
		active = true;
	}

	/// <summary>
	/// This only prints the name, whereas KSP plays the effect configured on the part.
	/// </summary>
	public void Effect(string effectName)
	{
		print("Effect: " + effectName);
	}

	/// <summary>
	/// In this stub, any clip name yields exactly one Animation, created on first use and reused
	/// after that. KSP only returns animators found in the part model, so its array can be empty.
	/// </summary>
	public Animation[] FindModelAnimators(string clipName)
	{
		if (!animations.ContainsKey(clipName))
			animations[clipName] = new Animation();
		return new[] { animations[clipName] };
	}
}

#endregion

#region Vessels and orbits

public class CelestialBody : MonoBehaviour
{
}

public struct Vector3d
{
	public double x, y, z;

	public Vector3d(double x, double y, double z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public Vector3d xzy
	{
		get { return new Vector3d(x, z, y); }
	}

	public static Vector3d operator +(Vector3d a, Vector3d b)
	{
		return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
	}

	public static Vector3d operator *(Vector3d a, double d)
	{
		return new Vector3d(a.x * d, a.y * d, a.z * d);
	}

	public static implicit operator Vector3d(Vector3 v)
	{
		return new Vector3d(v.x, v.y, v.z);
	}
}

public class Orbit
{
	public Vector3d pos, vel;
	public CelestialBody referenceBody;
	public double epoch;

	public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
	{
		this.pos = pos;
		this.vel = vel;
		referenceBody = refBody;
		epoch = UT;
	}

	/// <summary>
	/// Init and UpdateFromUT do nothing in this stub, so an orbit keeps the position and velocity
	/// last set. In KSP they recompute the orbit and the position from the time.
	/// </summary>
	public void Init()
	{
	}

	public void UpdateFromUT(double UT)
	{
	}
}

public class OrbitDriver
{
	public Vector3d pos, vel;
}

public class Vessel : MonoBehaviour
{
	public enum Situations
	{
		LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING, ESCAPING, DOCKED
	}

	public string vesselName;
	public List<Part> parts = new List<Part>();
	public bool loaded = true, packed, Landed, Splashed;
	public string landedAt;
	public Situations situation;
	public Orbit orbit = new Orbit();
	public OrbitDriver orbitDriver = new OrbitDriver();
	public ProtoVessel protoVessel;
	public Vector3 angularMomentum, angularVelocity;
	Transform transform = new Transform();

	public CelestialBody mainBody
	{
		get { return orbit.referenceBody; }
	}

	public void GoOnRails()
	{
		packed = true;
	}

	public void SetRotation(Quaternion rotation)
	{
		transform.rotation = rotation;
	}

	public Transform GetTransform()
	{
		return transform;
	}
}

#endregion

#region Persistence

public class ConfigNode
{
	public class Value
	{
		public string name, value;
	}

	public string name;
	public List<Value> values = new List<Value>();
	public List<ConfigNode> nodes = new List<ConfigNode>();

	public ConfigNode(string name)
	{
		this.name = name;
	}

	public string GetValue(string name)
	{
		return values.FirstOrDefault(v => v.name == name)?.value;
	}

	public IEnumerable<ConfigNode> GetNodes(string name)
	{
		return nodes.Where(n => n.name == name);
	}

	public void AddValue(string name, object value)
	{
		values.Add(new Value { name = name, value = value.ToString() });
	}

	public static ConfigNode Parse(string text)
	{
		Stack<ConfigNode> open = new Stack<ConfigNode>();
		open.Push(new ConfigNode("root"));
		string last = null;
		foreach (string raw in text.Replace("{", "\n{\n").Replace("}", "\n}\n").Split('\n'))
		{
			string line = raw.Split("//")[0].Trim();
			if (line == "{")
			{
				ConfigNode node = new ConfigNode(last);
				open.Peek().nodes.Add(node);
				open.Push(node);
			}
			else if (line == "}")
				open.Pop();
			else if (line.Contains('='))
				open.Peek().AddValue(line.Split('=')[0].Trim(), line.Split('=', 2)[1].Trim());
			else if (line != "")
				last = line;
		}
		return open.Pop();
	}
}

public class ProtoPartModuleSnapshot
{
	public string moduleName;
	public ConfigNode moduleValues = new ConfigNode("MODULE");
}

public class ProtoPartResourceSnapshot
{
	public string resourceName;
	public ConfigNode resourceValues = new ConfigNode("RESOURCE");
}

public class ProtoPartSnapshot
{
	public string partName;
	public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
	public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
}

public class ProtoVessel
{
	public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();

	public ProtoVessel(Vessel vessel)
	{
		foreach (Part part in vessel.parts)
		{
			ProtoPartSnapshot snapshot = new ProtoPartSnapshot { partName = part.name };
			foreach (PartModule module in part.Modules)
			{
				ProtoPartModuleSnapshot moduleSnapshot = new ProtoPartModuleSnapshot { moduleName = module.moduleName };
				foreach (BaseField field in module.Fields.Values.Where(f => f.attribute.isPersistant))
					moduleSnapshot.moduleValues.AddValue(field.field.Name, field.field.GetValue(module));
				snapshot.modules.Add(moduleSnapshot);
			}
			foreach (PartResource resource in part.Resources)
			{
				ProtoPartResourceSnapshot resourceSnapshot = new ProtoPartResourceSnapshot { resourceName = resource.resourceName };
				resourceSnapshot.resourceValues.AddValue("name", resource.resourceName);
				resourceSnapshot.resourceValues.AddValue("amount", resource.amount);
				resourceSnapshot.resourceValues.AddValue("maxAmount", resource.maxAmount);
				snapshot.resources.Add(resourceSnapshot);
			}
			protoPartSnapshots.Add(snapshot);
		}
	}
}

#endregion

// Stand-in for the game at run time: the steps it takes that the example and the tests share
// (load GameData, start a flight, make and unload vessels, a physics tick, a drawn frame). Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Host
{
	public static List<ConfigNode> configs = new List<ConfigNode>();
	static List<MonoBehaviour> addons = new List<MonoBehaviour>();

	static IEnumerable<Type> Types()
	{
		return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes());
	}

	public static void LoadGameData()
	{
		configs = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "GameData"), "*.cfg", SearchOption.AllDirectories).SelectMany(f => ConfigNode.Parse(File.ReadAllText(f)).nodes).ToList();
	}

	public static Part MakePart(string name)
	{
		ConfigNode node = configs.First(n => n.name == "PART" && n.GetValue("name") == name);
		Part part = new Part { name = name };
		foreach (ConfigNode resource in node.GetNodes("RESOURCE"))
			part.Resources.Add(new PartResource { resourceName = resource.GetValue("name"), amount = double.Parse(resource.GetValue("amount")), maxAmount = double.Parse(resource.GetValue("maxAmount")) });
		foreach (ConfigNode moduleNode in node.GetNodes("MODULE"))
		{
			PartModule module = (PartModule)Activator.CreateInstance(Types().First(t => t.Name == moduleNode.GetValue("name") && t.IsSubclassOf(typeof(PartModule))));
			module.part = part;
			foreach (ConfigNode.Value value in moduleNode.values.Where(v => module.Fields.ContainsKey(v.name)))
				module.Fields[value.name].field.SetValue(module, Convert.ChangeType(value.value, module.Fields[value.name].field.FieldType, CultureInfo.InvariantCulture));
			part.Modules.Add(module);
		}
		return part;
	}

	public static void StartFlight()
	{
		FlightGlobals.Vessels.Clear();
		FlightGlobals.ActiveVessel = null;
		RenderingManager.postDrawQueue.Clear();
		HighLogic.LoadedScene = GameScenes.FLIGHT;
		addons.Clear();
		// Unity creates components on a GameObject and calls Start itself. Here each Flight addon
		// is created with Activator, and Start is invoked by name once.
		foreach (Type type in Types().Where(t => t.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.Flight))
		{
			MonoBehaviour addon = (MonoBehaviour)Activator.CreateInstance(type);
			addon.BroadcastMessage("Start");
			addons.Add(addon);
		}
	}

	public static Vessel MakeVessel(string name, Vessel.Situations situation, CelestialBody body, Vector3d pos, params string[] partNames)
	{
		Vessel vessel = new Vessel { name = name, vesselName = name, situation = situation };
		vessel.orbit.UpdateFromStateVectors(pos, new Vector3d(), body, Planetarium.GetUniversalTime());
		foreach (string partName in partNames)
		{
			Part part = MakePart(partName);
			part.vessel = vessel;
			vessel.parts.Add(part);
		}
		vessel.protoVessel = new ProtoVessel(vessel);
		FlightGlobals.Vessels.Add(vessel);
		MonoBehaviour.print(name + " made of " + string.Join(", ", partNames) + "; OnStart of each module:");
		foreach (PartModule module in vessel.parts.SelectMany(p => p.Modules))
			module.OnStart(PartModule.StartState.Flying);
		return vessel;
	}

	public static void Unload(Vessel vessel)
	{
		vessel.protoVessel = new ProtoVessel(vessel);
		vessel.loaded = false;
	}

	/// <summary>
	/// Unity runs fixed updates every physics step on its own. Here one call is one 0.02 s step
	/// that runs OnFixedUpdate only for active parts of loaded vessels and then advances UT.
	/// </summary>
	public static void Tick()
	{
		foreach (Part part in FlightGlobals.Vessels.Where(v => v.loaded).SelectMany(v => v.parts).Where(p => p.active))
			foreach (PartModule module in part.Modules)
				module.OnFixedUpdate();
		Planetarium.UT += Time.fixedDeltaTime;
	}

	public static string Frame(string press = null, KeyCode key = KeyCode.None)
	{
		GUILayout.pressed = press;
		Input.keyDown = key;
		TextWriter console = Console.Out;
		StringWriter drawn = new StringWriter();
		Console.SetOut(drawn);
		foreach (MonoBehaviour addon in addons)
			addon.BroadcastMessage("Update");
		foreach (KeyValuePair<int, Callback> draw in RenderingManager.postDrawQueue.OrderBy(d => d.Key))
			draw.Value();
		Console.SetOut(console);
		console.Write(drawn);
		return drawn.ToString();
	}
}

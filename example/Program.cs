// Plays the game's part through one flight, through the stand-in's steps.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

class Program
{
	static void Main()
	{
		Console.WriteLine("== 1. The flight starts");
		// Loads the mod assembly so that Host, which only searches assemblies already in the
		// AppDomain, can find its Flight addons and part modules by type name. It has to run
		// before StartFlight and before any MakeVessel call.
		Assembly.Load("JumpDrive");
		Host.LoadGameData();
		Host.configs.AddRange(ConfigNode.Parse("PART\n{\nname = solarPanels\nMODULE\n{\nname = ModuleDeployableSolarPanel\nstateString = EXTENDED\nisBreakable = true\n}\n}").nodes);
		Console.WriteLine("GameData loaded: " + string.Join(", ", Host.configs.Select(n => n.name + " " + n.GetValue("name"))));
		CelestialBody kerbin = new CelestialBody { name = "Kerbin" }, mun = new CelestialBody { name = "Mun" };
		Console.WriteLine("Bodies: " + kerbin + ", " + mun);
		Host.StartFlight();
		Console.WriteLine("LoadedScene = " + HighLogic.LoadedScene);

		Console.WriteLine("== 2. Beacons");
		Vessel relay = Host.MakeVessel("Mun Relay", Vessel.Situations.ORBITING, mun, new Vector3d(0, 250000, 0), "JumpBeacon");
		Vessel munBase = Host.MakeVessel("Mun Base", Vessel.Situations.LANDED, mun, new Vector3d(200000, 0, 0), "JumpBeacon");
		Vessel probe = Host.MakeVessel("Dark Probe", Vessel.Situations.ORBITING, kerbin, new Vector3d(0, 0, 900000), "JumpBeacon");
		// Calls the action-group method directly. The next beacon goes through the part-menu path
		// instead, looking up its event by the name "Activate".
		Console.WriteLine("Mun Relay: action group Activate Beacon");
		((JumpDrive.JumpBeacon)relay.parts[0].Modules[0]).ActionActivate(new KSPActionParam());
		Console.WriteLine("Mun Base: part menu Activate Beacon");
		munBase.parts[0].Modules[0].Events["Activate"].Invoke();
		// 100 ticks advance UT by 2 s at 0.02 s each. Only active parts on loaded vessels run, so
		// the probe, which was never activated, gains nothing.
		for (int i = 0; i < 100; i++)
			Host.Tick();
		foreach (Vessel vessel in new[] { relay, munBase, probe })
		{
			// Unload takes a fresh snapshot of the current amounts and only then clears loaded.
			// The tests show that only unloaded beacons are offered as jump targets.
			Host.Unload(vessel);
			Console.WriteLine(vessel.vesselName + ": JumpCharge " + vessel.parts[0].Resources["JumpCharge"].amount.ToString("0.00") + ", ElectricCharge " + vessel.parts[0].Resources["ElectricCharge"].amount.ToString("0.00") + ", unloaded, loaded = " + vessel.loaded);
		}

		Console.WriteLine("== 3. The jump");
		Vessel jumper = Host.MakeVessel("Jumper", Vessel.Situations.ORBITING, kerbin, new Vector3d(700000, 0, 0), "JumpDrive", "JumpBeacon", "solarPanels");
		FlightGlobals.ActiveVessel = jumper;
		jumper.parts[0].Modules[0].Events["Activate"].Invoke();
		// The pressed text has to match the button label exactly, including the body and situation
		// in brackets.
		Host.Frame("Mun Relay (Orbiting Mun)");
		// The drive charges over these 30 ticks, the same count the tests rely on for a jump.
		for (int i = 0; i < 30; i++)
			Host.Tick();
		Vector3d a = jumper.orbit.pos, b = relay.orbit.pos;
		Console.WriteLine("Jumper orbits " + jumper.mainBody + ", " + Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z)).ToString("0.0") + " m from Mun Relay");
		// A part without ElectricCharge gets null from the name indexer, so it prints "none".
		foreach (Part part in jumper.parts)
			Console.WriteLine(part.name + ": ElectricCharge " + (part.Resources["ElectricCharge"]?.amount.ToString() ?? "none"));
		Console.WriteLine("Solar panel: " + jumper.parts[2].Modules[0].Fields["stateString"].GetValue<string>(jumper.parts[2].Modules[0]));

		Console.WriteLine("== 4. Right Shift");
		// The debug window's button is labelled "[Cancel]". RightShift opens the window and the
		// button is pressed while it is drawn in the same frame. The tests show the next frame
		// then draws nothing.
		Host.Frame("[Cancel]", KeyCode.RightShift);
		Console.WriteLine("Next frame: \"" + Host.Frame() + "\"");
	}
}

/*
 * xUnit tests run the JumpDrive mod's beacon and drive modules and its windows through Host. Each
 * test builds vessels from GameData part configs, invokes events and actions, steps physics with
 * Host.Tick and reads the windows as text returned by Host.Frame. The constructor reloads
 * GameData, adds a breakable solar panel part named panel and starts a new flight, so vessels,
 * addons and config edits from one test do not carry into the next. Host, FlightGlobals and
 * Planetarium hold static state, so parallel test runs are turned off.
 */
using System;
using System.Linq;
using System.Reflection;
using JumpDrive;
using UnityEngine;
using Xunit;
using Drive = JumpDrive.JumpDrive;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JumpDriveTests
{
	CelestialBody kerbin = new CelestialBody { name = "Kerbin" }, mun = new CelestialBody { name = "Mun" };

	public JumpDriveTests()
	{
		Assembly.Load("JumpDrive");
		Host.LoadGameData();
		Host.configs.AddRange(ConfigNode.Parse("PART {\nname = panel\nMODULE {\nname = ModuleDeployableSolarPanel\nisBreakable = true\n}\n}").nodes);
		Host.StartFlight();
	}

	/// <summary>
	/// Activates the beacon before unloading so that the snapshot taken by Unload records it as
	/// activated. Passing false gives a beacon that stays off.
	/// </summary>
	Vessel Beacon(string name, Vessel.Situations situation, bool activate = true)
	{
		Vessel vessel = Host.MakeVessel(name, situation, mun, new Vector3d(0, 250000, 0), "JumpBeacon");
		if (activate)
			vessel.parts[0].Modules[0].Events["Activate"].Invoke();
		Host.Unload(vessel);
		return vessel;
	}

	/// <summary>
	/// The JumpDrive part goes first so that parts[0].Modules[0] is the drive, and the vessel is
	/// made the active one.
	/// </summary>
	Drive Jumper(params string[] parts)
	{
		Vessel vessel = Host.MakeVessel("Jumper", Vessel.Situations.ORBITING, kerbin, new Vector3d(700000, 0, 0), new[] { "JumpDrive" }.Concat(parts).ToArray());
		FlightGlobals.ActiveVessel = vessel;
		return (Drive)vessel.parts[0].Modules[0];
	}

	static string[] Lines(string drawn)
	{
		return drawn.Split('\n', StringSplitOptions.RemoveEmptyEntries);
	}

	static double Distance(Vector3d a, Vector3d b)
	{
		return Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
	}

	/// <summary>
	/// Activates the drive, presses the target's button in a single frame, then runs 30 ticks,
	/// which is 0.6 s of UT.
	/// </summary>
	static void Jump(Drive drive, string button)
	{
		drive.Events["Activate"].Invoke();
		Host.Frame(button);
		for (int i = 0; i < 30; i++)
			Host.Tick();
	}

	#region Beacon

	[Fact]
	public void BeaconActionsAndEventsSwitchItAndDeactivatingMovesTheChargeIntoElectricCharge()
	{
		JumpBeacon beacon = (JumpBeacon)Host.MakeVessel("Relay", Vessel.Situations.ORBITING, mun, new Vector3d(), "JumpBeacon").parts[0].Modules[0];
		beacon.ActionActivate(new KSPActionParam());
		Assert.True(beacon.activated && beacon.part.active && beacon.Events["Deactivate"].active && !beacon.Events["Activate"].active);
		beacon.part.Resources["JumpCharge"].amount = 4;
		beacon.Events["Deactivate"].Invoke();
		Assert.Equal(4, beacon.part.Resources["ElectricCharge"].amount);
		Assert.Equal(0, beacon.part.Resources["JumpCharge"].amount);
		Assert.True(!beacon.activated && beacon.Events["Activate"].active && !beacon.Events["Deactivate"].active);
		beacon.Events["Activate"].Invoke();
		beacon.ActionDeactivate(new KSPActionParam());
		Assert.False(beacon.activated);
	}

	[Fact]
	public void BeaconChargesFromElectricChargeAndItsAnimationFollowsThenWraps()
	{
		JumpBeacon beacon = (JumpBeacon)Beacon("Relay", Vessel.Situations.ORBITING).parts[0].Modules[0];
		// Beacon() left the vessel unloaded, and Tick skips unloaded vessels, so the vessel is
		// marked loaded again to let the beacon charge.
		beacon.vessel.loaded = true;
		AnimationState animation = beacon.part.FindModelAnimators("Beacon")[0]["Beacon"];
		// One tick is expected to turn 10 ElectricCharge (1100 down to 1090) into 0.1 JumpCharge
		// and move the animation to 0.01.
		Host.Tick();
		Assert.Equal(1090, beacon.part.Resources["ElectricCharge"].amount, 3);
		Assert.Equal(0.1, beacon.part.Resources["JumpCharge"].amount, 5);
		Assert.Equal(0.01, animation.normalizedTime, 5);
		for (int i = 0; i < 69; i++)
			Host.Tick();
		Assert.True(beacon.part.Resources["JumpCharge"].amount >= 10);
		// Starting from 1, one more tick is expected to wrap the animation to 0.52 rather than let
		// it pass 1.
		animation.normalizedTime = 1;
		Host.Tick();
		Assert.Equal(0.52, animation.normalizedTime, 5);
	}

	#endregion

	#region Targets

	[Fact]
	public void TargetWindowListsOnlyActiveUnloadedBeaconsAndAButtonPicksOne()
	{
		// The window should list only Relay, Base and Pad: Sea is splashed, Off was never
		// activated and Near is loaded again.
		Beacon("Relay", Vessel.Situations.ORBITING);
		Beacon("Base", Vessel.Situations.LANDED);
		Beacon("Pad", Vessel.Situations.PRELAUNCH);
		Beacon("Sea", Vessel.Situations.SPLASHED);
		Beacon("Off", Vessel.Situations.ORBITING, false);
		Beacon("Near", Vessel.Situations.ORBITING).loaded = true;
		Drive drive = Jumper("JumpBeacon");
		drive.part.vessel.parts[1].Modules[0].Events["Activate"].Invoke();
		Host.Unload(drive.part.vessel);
		// The jumper, which is unloaded and has an active beacon, is expected to be left out, and
		// so is the vessel made active here.
		FlightGlobals.ActiveVessel = Beacon("Active", Vessel.Situations.ORBITING);
		drive.Events["Activate"].Invoke();
		// Pressing Base prints its selection in the same frame, right after its button, and the
		// next frame draws no window.
		Assert.Equal(new[] { "Select a Jump Target", "[Relay (Orbiting Mun)]", "[Base (On Mun's surface)]", "Base selected as target.", "[Pad (On Mun's surface)]", "[Cancel]" }, Lines(Host.Frame("Base (On Mun's surface)")));
		Assert.Empty(Host.Frame());
		Assert.True(drive.Events["Abort"].active);
	}

	[Fact]
	public void TargetWindowWithoutBeaconsSaysSoAndCancelAborts()
	{
		Drive drive = Jumper();
		drive.Events["Activate"].Invoke();
		// With nothing listed, Cancel plays the Abort effect, prints the cancel message and resets
		// the drive's events.
		Assert.Equal(new[] { "Select a Jump Target", "No active beacons found.", "[Cancel]", "Effect: Abort", "Jump canceled." }, Lines(Host.Frame("Cancel")));
		Assert.Empty(Host.Frame());
		Assert.True(drive.Events["Activate"].active && !drive.Events["Abort"].active);
	}

	#endregion

	#region Drive

	[Fact]
	public void DriveChargeCostRisesWithTheChargeAndAShortfallAborts()
	{
		Beacon("Relay", Vessel.Situations.ORBITING);
		Drive drive = Jumper();
		drive.Events["Activate"].Invoke();
		Host.Frame("Relay (Orbiting Mun)");
		Host.Tick();
		Host.Tick();
		// Two ticks are expected to cost 10 and then 11 ElectricCharge, leaving 1079, while
		// JumpCharge reaches 2.1.
		Assert.Equal(1100 - 10 - 11, drive.part.Resources["ElectricCharge"].amount, 4);
		Assert.Equal(2.1, drive.part.Resources["JumpCharge"].amount, 5);
		// With only 5 left, the next request falls short. RequestResource hands over those 5, and
		// the test expects ElectricCharge to end at the 2.1 that the drive held, with JumpCharge
		// emptied and the drive reset.
		drive.part.Resources["ElectricCharge"].amount = 5;
		Host.Tick();
		Assert.Equal(2.1, drive.part.Resources["ElectricCharge"].amount, 5);
		Assert.Equal(0, drive.part.Resources["JumpCharge"].amount);
		Assert.True(drive.Events["Activate"].active && !drive.Events["Abort"].active);
	}

	#endregion

	#region Jump

	[Fact]
	public void JumpEmptiesElectricChargeBreaksExtendedPanelsAndLandsNearTheBeacon()
	{
		Vessel relay = Beacon("Relay", Vessel.Situations.ORBITING);
		// The relay is given a velocity so that the test can check the jumper takes it over.
		relay.orbit.vel = new Vector3d(0, 0, 500);
		Drive drive = Jumper("JumpBeacon", "panel", "panel");
		// Only the first panel is extended. The second is expected to stay retracted, which shows
		// that only extended panels break.
		Vessel jumper = drive.part.vessel;
		((ModuleDeployableSolarPanel)jumper.parts[2].Modules[0]).stateString = "EXTENDED";
		Jump(drive, "Relay (Orbiting Mun)");
		Assert.Equal(1100, jumper.parts[0].Resources["ElectricCharge"].amount);
		Assert.Equal(0, jumper.parts[1].Resources["ElectricCharge"].amount);
		Assert.Equal(0, drive.part.Resources["JumpCharge"].amount);
		Assert.Equal("BROKEN", ((ModuleDeployableSolarPanel)jumper.parts[2].Modules[0]).stateString);
		Assert.Equal("RETRACTED", ((ModuleDeployableSolarPanel)jumper.parts[3].Modules[0]).stateString);
		Assert.Same(mun, jumper.mainBody);
		// The 50 to 150 m range fits the resolution of 100 that the debug window shows in the
		// beacon snapshot.
		Assert.InRange(Distance(jumper.orbit.pos, relay.orbit.pos), 50, 150);
		Assert.Equal(500, jumper.orbit.vel.z);
		Assert.True(jumper.packed && drive.Events["Activate"].active);
	}

	[Theory]
	[InlineData(5, 2.5, 7.5)]
	[InlineData(-1, 50, 150)]
	public void JumpOffsetScalesWithTheResolutionInTheBeaconsSnapshot(int resolution, double nearest, double farthest)
	{
		// The value goes into the first child node of the JumpBeacon part config before the beacon
		// is made, so the beacon starts with it and its snapshot carries it. The live field is set
		// to 1000 only after Unload and is expected not to count. With 5 the offset lies in 2.5 to
		// 7.5 m, and with -1 the expected range is the one seen for 100.
		Host.configs.First(n => n.GetValue("name") == "JumpBeacon").nodes[0].AddValue("resolution", resolution);
		Vessel relay = Beacon("Relay", Vessel.Situations.ORBITING);
		((JumpBeacon)relay.parts[0].Modules[0]).resolution = 1000;
		relay.SetRotation(UnityEngine.Random.rotation);
		Drive drive = Jumper();
		Jump(drive, "Relay (Orbiting Mun)");
		Assert.InRange(Distance(drive.part.vessel.orbit.pos, relay.orbit.pos), nearest, farthest);
		Assert.Equal(relay.GetTransform().rotation, drive.part.vessel.GetTransform().rotation);
	}

	[Fact]
	public void JumpToALandedOrLostBeaconLeavesTheVesselAsItWas()
	{
		Beacon("Base", Vessel.Situations.LANDED);
		Vessel relay = Beacon("Relay", Vessel.Situations.ORBITING);
		Drive drive = Jumper("JumpBeacon");
		// The landed base is listed as a target, but the jump to it is expected to change nothing.
		// No JumpCharge is kept, the jumper's beacon part keeps its 1100 ElectricCharge and the
		// vessel is not packed.
		Jump(drive, "Base (On Mun's surface)");
		Assert.Equal(0, drive.part.Resources["JumpCharge"].amount);
		Assert.Equal(1100, drive.part.vessel.parts[1].Resources["ElectricCharge"].amount);
		Assert.False(drive.part.vessel.packed);
		drive.Events["Activate"].Invoke();
		Host.Frame("Relay (Orbiting Mun)");
		// Marking the relay loaded while the drive charges is expected to stop the jump, leaving
		// the jumper at Kerbin at x = 700000.
		relay.loaded = true;
		for (int i = 0; i < 30; i++)
			Host.Tick();
		Assert.Same(kerbin, drive.part.vessel.mainBody);
		Assert.Equal(700000, drive.part.vessel.orbit.pos.x);
	}

	#endregion

	[Fact]
	public void DebugWindowTogglesOnRightShiftAndListsEverySnapshot()
	{
		Beacon("Relay", Vessel.Situations.ORBITING);
		// The window lists the snapshot, with its modules and persistent fields and each
		// resource's values. Its button is labelled [Cancel], which Button draws as [[Cancel]].
		Assert.Equal(new[] { "pDebug Window", "RELAY", "JumpBeacon", " - JumpBeacon", " - - activated: True", " - - resolution: 100", " - ElectricCharge", " - - name: ElectricCharge", " - - amount: 1100", " - - maxAmount: 1100", " - JumpCharge", " - - name: JumpCharge", " - - amount: 0", " - - maxAmount: 10", "[[Cancel]]" }, Lines(Host.Frame(null, KeyCode.RightShift)));
		// A second RightShift closes the window, a third opens it again, and pressing its [Cancel]
		// button closes it as well.
		Assert.Empty(Host.Frame(null, KeyCode.RightShift));
		Host.Frame(null, KeyCode.RightShift);
		Host.Frame("[Cancel]");
		Assert.Empty(Host.Frame());
	}
}

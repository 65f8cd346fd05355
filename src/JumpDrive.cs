/*
 * Charges a jump drive and moves its own vessel into orbit near a chosen beacon vessel. Activate
 * lists unloaded vessels whose saved JumpBeacon module is activated, opens a selection window
 * through the post-draw queue and sets up the "Jump" animation. Once a target is picked,
 * OnFixedUpdate turns ElectricCharge into JumpCharge each tick until it is full, then calls Jump.
 * Jump re-reads the beacon's saved resolution, scales a random offset by it, drains the vessel's
 * electric charge, breaks extended breakable solar panels and places the vessel on rails in the
 * target's orbit. Abort returns everything to idle and is used on power shortfall, on cancel and
 * on invalid or grounded targets.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

namespace JumpDrive
{
	public class JumpDrive : PartModule
	{
		/// <summary>
		/// Null until a beacon button is clicked; while it is null and the drive is activated,
		/// drawGUI keeps showing the selection window.
		/// </summary>
		Vessel target;
		bool activated = false;

		[KSPField(isPersistant = false, guiActive = true, guiName = "Charge Rate")]
		public float chargeRate = 0.1f;

		[KSPField(isPersistant = false, guiActive = true, guiName = "Power Consumption Rate")]
		public float powerConsumptionRate = 10f;

		/// <summary>
		/// -1 until hasBeacon fetches a value; it is never reset, so it keeps the last fetched
		/// value between jumps.
		/// </summary>
		int resolution = -1;
		AnimationState jumpAnimation;

		#region Unity overrides

		public override void OnStart(StartState state)
		{
			RenderingManager.AddToPostDrawQueue(998, new Callback(drawGUI));
		}
        
		public override void OnFixedUpdate()
		{
			// Charging runs only once a target is chosen and while the vessel is unpacked and
			// under physics.
			if (target != null && activated && !vessel.packed)
			{
				if (part.Resources["JumpCharge"].amount >= part.Resources["JumpCharge"].maxAmount)
					Jump();
				else
				{
					// Cost rises with stored charge and is not scaled by time: with the defaults,
					// 0 JumpCharge costs 10 and adds 1, while 50 JumpCharge costs (1 + 5) * 10 =
					// 60 and adds 6.
					float cost = (float)((1 + part.Resources["JumpCharge"].amount * 0.1f) * powerConsumptionRate);
					// Any shortfall in the granted ElectricCharge cancels the whole jump.
					if (part.RequestResource("ElectricCharge", cost) < cost)
						Abort();
					else
					{
						part.Resources["JumpCharge"].amount += cost * chargeRate;
						jumpAnimation.normalizedTime = (float)part.Resources["JumpCharge"].amount / (float)part.Resources["JumpCharge"].maxAmount;
					}
				}
			}
		}

		#endregion

		#region GUI

		Rect windowPos;
		void mainGUI(int windowID)
		{
			GUILayout.BeginVertical(HighLogic.Skin.scrollView);
			if (targets.Count() <= 0)
			{
				GUILayout.Label("No active beacons found.");
			}
			else
			{
				foreach (KeyValuePair<Vessel, string> beacon in targets)
				{
					// Each label is the vessel name followed by the situation suffix built in
					// ListTargets, such as " (Orbiting <body>)".
					if (GUILayout.Button(beacon.Key.vesselName + beacon.Value, HighLogic.Skin.button))
					{
						print(beacon.Key.vesselName + " selected as target.");
						target = beacon.Key;
					}
				}
			}
			GUILayout.EndVertical();
			// Abort clears activated, which makes drawGUI stop opening this window.
			if (GUILayout.Button("Cancel", HighLogic.Skin.button)) Abort();
			GUI.DragWindow();
		}
        
		protected void drawGUI()
		{
			if (activated && target == null)
			{
				// The returned rect is stored so that dragging the window persists across frames.
				windowPos = GUILayout.Window(997, windowPos, mainGUI, "Select a Jump Target", HighLogic.Skin.window, GUILayout.MinWidth(240), GUILayout.MinHeight(160));
			}
		}

		#endregion

		#region Events

		[KSPAction("ActionActivate", guiName = "Activate")]
		public void ActionActivate(KSPActionParam param)
		{
			Activate();
		}

		[KSPEvent(name = "Activate", active = true, guiActive = true, guiName = "Activate")]
		public void Activate()
		{
			part.force_activate();
            
			ListTargets();
            
			activated = true;
            
			// Throws if the part has no "Jump" animator; Abort and OnFixedUpdate use jumpAnimation
			// without a null check and rely on this assignment.
			jumpAnimation = part.FindModelAnimators("Jump").FirstOrDefault()["Jump"];
			jumpAnimation.speed = 0f;
			jumpAnimation.weight = 1;
			jumpAnimation.enabled = true;
            
			// Offsets of 120 and 80 are half the window's minimum size of 240 by 160, which
			// centres it; layout then grows the 1x1 rect.
			windowPos = new Rect(Screen.width * 0.5f - 120f, Screen.height * 0.5f - 80f, 1, 1);

			part.Effect("JumpCharge");

			Events["Abort"].active = true;
			Events["Activate"].active = false;
		}

		[KSPEvent(name = "Abort", active = false, guiActive = true, guiName = "Cancel Jump")]
		public void Abort()
		{
			activated = false;
			part.Resources["ElectricCharge"].amount = part.Resources["JumpCharge"].amount;
			part.Resources["JumpCharge"].amount = 0f;
			target = null;
            
			Events["Activate"].active = true;
			Events["Abort"].active = false;
            
			part.Effect("Abort");

			jumpAnimation.normalizedTime = 0f;
			print("Jump canceled.");
		}
        #endregion

		#region Travel

		public void Jump()
		{
			print("Jumping...");
			// A point on the unit sphere plus up to 0.5 in any direction, so 0.5 to 1.5 units from
			// the beacon; with resolution 100 that is 50 to 150 m.
			Vector3d jumpDest = UnityEngine.Random.onUnitSphere + (UnityEngine.Random.insideUnitSphere * 0.5f);
			// Re-checks the target and refreshes resolution from its saved module; this fails if
			// the target has become loaded or its beacon was switched off.
			if (hasBeacon(target, true))
			{
				if (resolution >= 0)
				{
					print("Resolution successfully retrieved: " + resolution.ToString());
					jumpDest *= resolution;
				}
				else
				{
					print("Resolution could not be retrieved, using default value of 100");
					jumpDest *= 100;
				}
			} 
			else
			{
				print("Error! Somehow an invalid target was selected.");
				Abort();
				return;
			}

			// A beacon on the ground cancels the jump before anything is changed.
			if (target.situation == Vessel.Situations.LANDED || target.situation == Vessel.Situations.PRELAUNCH)
			{
				print("Jumps to non-orbiting beacons have not been implemented yet, so the jump has been canceled.");
				Abort();
				return;
			}

			// Cleared before the move so OnFixedUpdate cannot call Jump again.
			activated = false;
			part.Resources["JumpCharge"].amount = 0f;

			// Kill all electric charge
			foreach (Part partData in vessel.parts)
			{
				if (partData.Resources["ElectricCharge"] != null)
					partData.Resources["ElectricCharge"].amount = 0;

				foreach (PartModule partModule in partData.Modules)
				{
					if (partModule.moduleName == "ModuleDeployableSolarPanel")
					{
						// Reads the panel module's fields by name; only extended panels marked
						// breakable are sent "breakPanels".
						if (partModule.Fields["stateString"].GetValue<string>(partModule) == "EXTENDED" && partModule.Fields["isBreakable"].GetValue<bool>(partModule))
							partModule.BroadcastMessage("breakPanels");
					}
				}
			}

			// Recharge jump capacitor
			part.Resources["ElectricCharge"].amount = part.Resources["ElectricCharge"].maxAmount;
			jumpAnimation.normalizedTime = 0f;
			vessel.Landed = false;
			vessel.Splashed = false;
			vessel.landedAt = string.Empty;

			// Keeps the vessel packed and on rails so the orbit can be rewritten without physics
			// acting on it.
			OrbitPhysicsManager.HoldVesselUnpack(180);
			vessel.GoOnRails();

			vessel.situation = Vessel.Situations.ORBITING;
			// Arrival matches the target's velocity and body at the current universal time, offset
			// only in position.
			vessel.orbit.UpdateFromStateVectors(target.orbit.pos + jumpDest, target.orbit.vel, target.mainBody, Planetarium.GetUniversalTime());
			vessel.orbit.Init();
			vessel.orbit.UpdateFromUT(Planetarium.GetUniversalTime());
			// Swaps y and z to convert the orbit's axis order to the one orbitDriver uses.
			vessel.orbitDriver.pos = vessel.orbit.pos.xzy;
			vessel.orbitDriver.vel = vessel.orbit.vel;
			part.Effect("Jump");
			// Uses this jump's fetched resolution: the default of 100 gives a random rotation, and
			// 10 or less copies the target's orientation.
			if (resolution > 10)
				vessel.SetRotation(UnityEngine.Random.rotation);
			else
				vessel.SetRotation(target.GetTransform().rotation);
			vessel.angularMomentum = Vector3.zero;
			vessel.angularVelocity = Vector3.zero;

			target = null;
			
			Events["Activate"].active = true;
			Events["Abort"].active = false;

			print("The jump has been completed. Now at " + vessel.mainBody);
		}

		Dictionary<Vessel, String> targets;

		private void ListTargets()
		{
			// Created on first use and cleared on each Activate, so the list reflects the vessels
			// present at that moment.
			if (targets == null) targets = new Dictionary<Vessel, String>();
            
			targets.Clear();

			foreach (Vessel ship in FlightGlobals.Vessels)
			{
				// Excludes this vessel and the active one; splashed vessels are dropped on the
				// next line.
				if (ship == vessel || ship == FlightGlobals.ActiveVessel) continue;
				if (ship.situation == Vessel.Situations.SPLASHED) continue;

				if (!hasBeacon(ship)) continue;

				String situation = " (";
				switch (ship.situation)
				{
					case Vessel.Situations.LANDED:
						situation += "On " + ship.mainBody.name + "'s surface";
						break;
					case Vessel.Situations.SPLASHED:
						situation += "Floating in " + ship.mainBody.name + "'s water";
						break;
					case Vessel.Situations.PRELAUNCH:
						// Pre-launch vessels get the surface label; they are listed, but Jump
						// aborts on them.
						goto case Vessel.Situations.LANDED;
					default:
						situation += "Orbiting " + ship.mainBody.name;
						break;
				}
				situation += ")";

				targets.Add(ship, situation);
			}
		}

		private bool hasBeacon(Vessel ship, bool fetchResolution=false)
		{
			// Only unloaded vessels are checked, through their saved snapshots, so beacons on
			// nearby loaded vessels are never listed.
			if (ship.loaded) return false;

			foreach (ProtoPartSnapshot partSnapshot in ship.protoVessel.protoPartSnapshots)
			{
				foreach (ProtoPartModuleSnapshot module in partSnapshot.modules)
				{
					if (module.moduleName == "JumpBeacon")
					{
						print(ship.name + " has a " + partSnapshot.partName + " part that contains a Jump Beacon");

                        
						// bool.Parse throws if the saved value is missing or not a boolean; the
						// first activated beacon found decides the result.
						if (bool.Parse(module.moduleValues.GetValue("activated")))
						{
							print("...and the beacon is ready to receive jumps. Proceeding...");
							if (fetchResolution)
							{
								print("Fetching resolution...");
								resolution = int.Parse(module.moduleValues.GetValue("resolution"));
							}
							return true;
						} else
						{
							print("...but the beacon appears to be inactive.");
						}
					}
				}
			}
			return false;
		}
		#endregion
	}
}

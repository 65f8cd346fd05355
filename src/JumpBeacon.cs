/*
 * Charges the part's JumpCharge resource from its ElectricCharge while the beacon is switched on,
 * and drives a "Beacon" model animation to show how full it is. The persistent activated and
 * resolution fields are saved with the vessel, and JumpDrive reads those saved values from the
 * vessel snapshot to decide whether this beacon can be targeted and how far from it a jump lands.
 * Activate and Deactivate can be reached as part events or action-group actions; each sets the
 * flag and swaps which of the two events is shown.
 */
using System;
using System.Linq;
using UnityEngine;

namespace JumpDrive
{
    public class JumpBeacon : PartModule
    {
        [KSPField(isPersistant = true, guiActive = false)]
        public bool activated = false;
        /// <summary>
        /// Saved with the vessel; JumpDrive.Jump multiplies its random arrival offset by this value
        /// and picks a random or matching orientation from it.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiUnits = "m")]
        public int resolution = 100;
        public static string dataPrefix = "Jump Beacon resolution: ";
        AnimationState beaconAnimation;

        #region Unity overrides

        public override void OnStart(PartModule.StartState state)
        {
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
                ResetAnimation();
        }

        public override void OnFixedUpdate()
        {
            // Retried on every tick while the animation is missing or disabled, because
            // ResetAnimation leaves the field unchanged when its lookup throws.
            if (beaconAnimation == null || !beaconAnimation.enabled)
                ResetAnimation();

            if (activated)
            {
                if (part.Resources["JumpCharge"].amount < part.Resources["JumpCharge"].maxAmount)
                {
                    // Gain per tick is half of the ElectricCharge actually granted, times
                    // fixedDeltaTime, and the request grows with stored charge: at 20 JumpCharge
                    // it asks for 10 * (1 + 2) = 30.
                    part.Resources["JumpCharge"].amount += (0.5f * part.RequestResource("ElectricCharge", 10 * (1 + part.Resources["JumpCharge"].amount * 0.1f))) * Time.fixedDeltaTime;
                    if (beaconAnimation != null)
                        beaconAnimation.normalizedTime = Mathf.Min((float)part.Resources["JumpCharge"].amount / (float)part.Resources["JumpCharge"].maxAmount, 1);
                }
                else if (beaconAnimation != null)
                {
                    // Once full, the clip advances by fixedDeltaTime and wraps from 1 back to 0.5,
                    // so it keeps cycling over its second half.
                    if (beaconAnimation.normalizedTime >= 1)
                        beaconAnimation.normalizedTime = 0.5f;

                    beaconAnimation.normalizedTime += Time.fixedDeltaTime;
                }
            }
        }

        #endregion

        #region Actions

        [KSPAction("ActionActivate", guiName = "Activate Beacon")]
        public void ActionActivate(KSPActionParam param)
        {
            Activate();
        }

        [KSPAction("ActionDeactivate", guiName = "Deactivate Beacon")]
        public void ActionDeactivate(KSPActionParam param)
        {
            Deactivate();
        }

        #endregion

        #region Events

        [KSPEvent(name = "Activate", active = true, guiActive = true, guiName = "Activate Beacon")]
        public void Activate()
        {
            part.force_activate();

            part.Effect("BeaconOn");

            activated = true;

            Events["Deactivate"].active = true;
            Events["Activate"].active = false;
        }

        [KSPEvent(name = "Deactivate", active = false, guiActive = true, guiName = "Deactivate Beacon")]
        public void Deactivate()
        {
            // Stored JumpCharge replaces the current ElectricCharge amount rather than adding to
            // it, and is then zeroed.
            part.Resources["ElectricCharge"].amount = part.Resources["JumpCharge"].amount;
            part.Resources["JumpCharge"].amount = 0;
            if (beaconAnimation != null)
                beaconAnimation.normalizedTime = 0;

            part.Effect("BeaconOff");

            activated = false;

            Events["Activate"].active = true;
            Events["Deactivate"].active = false;
        }

        #endregion

        /// <summary>
        /// Speed 0 stops the clip from playing by itself, so it only moves when code sets
        /// normalizedTime; weight 1 and enabled apply it fully. A NullReferenceException from the
        /// lookup, such as when no animator has a "Beacon" clip, is caught and returns early.
        /// </summary>
        void ResetAnimation()
        {
            print("Resetting Beacon animation.");
            try
            {
                beaconAnimation = part.FindModelAnimators("Beacon").FirstOrDefault()["Beacon"];
            }
            catch (NullReferenceException)
            {
                print("A null ref was found in the Beacon's Awake()");
                return;
            }
            beaconAnimation.speed = 0;
            beaconAnimation.weight = 1;
            beaconAnimation.enabled = true;
        }
    }
}

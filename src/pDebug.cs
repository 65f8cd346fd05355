/*
 * Adds a flight-scene debug window that lists, for each vessel in FlightGlobals.Vessels, the saved
 * snapshot of every part: its modules with their persisted values and its resources with their
 * values. Right Shift toggles it, and drawGUI, registered on the post-draw queue in Start, draws
 * it only while it is shown.
 */
using System;
using UnityEngine;

namespace JumpDrive
{
    /// <summary>
    /// false means a new instance is created each time the flight scene loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class pDebug : MonoBehaviour
    {
        bool show = false;
        private Rect windowPos = new Rect(100, 100, 100, 100);

        #region Unity Overrides
        public void Start()
        {
            RenderingManager.AddToPostDrawQueue(992, new Callback(drawGUI));
            print("Starting pDebug utility...");
        }


        public void Update()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding it toggles once.
            if (Input.GetKeyDown(KeyCode.RightShift))
                show = !show;
        }

        #endregion

        #region GUI

        private Vector2 scrollPosition;

        private void mainGUI(int windowID)
        {
            // The scroll position is kept in a field so scrolling persists from frame to frame.
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(360f), GUILayout.Height(480f));
            foreach (Vessel vessel in FlightGlobals.Vessels)
            {
                GUILayout.Label(vessel.vesselName.ToUpper());
                // Reads the same protoVessel snapshots that JumpDrive.hasBeacon inspects.
                foreach (ProtoPartSnapshot partSnapshot in vessel.protoVessel.protoPartSnapshots)
                {
                    // Parts
                    GUILayout.Label(partSnapshot.partName);

                    // Modules
                    foreach (ProtoPartModuleSnapshot module in partSnapshot.modules)
                    {
                        GUILayout.Label(" - " + module.moduleName);

                        foreach (ConfigNode.Value value in module.moduleValues.values)
                            GUILayout.Label(" - - " + value.name + ": " + value.value);
                    }

                    // Resources
                    foreach (ProtoPartResourceSnapshot resource in partSnapshot.resources)
                    {
                        GUILayout.Label(" - " + resource.resourceName);
                        foreach (ConfigNode.Value value in resource.resourceValues.values)
                            GUILayout.Label(" - - " + value.name + ": " + value.value);
                    }
                }
            }

            // Hiding the window here stops drawGUI from drawing it on the next frame.
            if (GUILayout.Button("[Cancel]")) show = false;

            GUILayout.EndScrollView();

            GUI.DragWindow();
        }

        protected void drawGUI()
        {
            if (show)
            {
                windowPos = GUILayout.Window(991, windowPos, mainGUI, "pDebug Window", GUILayout.Width(250), GUILayout.Height(50));
            }
        }

        #endregion
    }
}

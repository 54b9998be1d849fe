/*
 * Lists datacentre controllers that DatacentreService reports as connectable and registers one
 * under a name the player chooses. The list is fetched when the tab is selected, when Scan again
 * is pressed, after a registration, and every five seconds of real time while no name is being
 * entered. Across frames the tab keeps the cached list, the candidate being named and the name
 * text. The naming form is shown for at most one candidate, matched by controller id so it
 * survives a refresh that replaces the list objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// Finds valid Datacentre Controllers in the Kerbol system that aren't yet registered, and lets the
    /// player connect one into a Datacentre after confirming its name.
    ///
    /// Which controllers are listed is decided by
    /// <see cref="DatacentreService.FindPossibleConnections"/>; this tab does not re-implement those rules.
    /// </summary>
    public class ConnectionsTab : AICorpTab
    {
        public override string Title { get { return "Possible Connections"; } }

        private List<PossibleConnection> found = new List<PossibleConnection>();
        /// <summary>
        /// Starts far in the past, so the first Draw refreshes even if OnSelected was not called.
        /// </summary>
        private float lastRefresh = -100f;
        private PossibleConnection connecting;
        private string nameText = "";

        public override void OnSelected() { Refresh(); }

        public void Refresh()
        {
            found = DatacentreService.FindPossibleConnections();
            lastRefresh = Time.realtimeSinceStartup;
            // Clears the pending connection when its controller is missing from the new list, so
            // the form never points at a vessel that is no longer offered.
            if (connecting != null && !found.Any(f => f.sighting.controllerId == connecting.sighting.controllerId))
                connecting = null;
        }

        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            // In the editor only a notice is drawn.
            if (HighLogic.LoadedSceneIsEditor)
            {
                GUILayout.Label("Datacentres can only be connected once they have been launched. Open this tab from the Space Center, Tracking Station or in flight.", UIKit.Wrap);
                return;
            }

            // Periodically pick up vessels that have changed state.
            if (Time.realtimeSinceStartup - lastRefresh > 5f && connecting == null) Refresh();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Unregistered Datacentre Controllers found in the Kerbol system: " + found.Count, UIKit.Bold);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Scan again", UIKit.SmallButton, GUILayout.Width(90f))) Refresh();
            GUILayout.EndHorizontal();

            if (found.Count == 0)
            {
                GUILayout.Label("No unconnected controllers. Launch a vessel (or build a surface base) with a Datacentre " +
                                "Controller part plus computers, then come back here.", UIKit.Wrap);
                return;
            }

            foreach (var f in found)
            {
                GUILayout.BeginVertical(UIKit.Box);

                GUILayout.BeginHorizontal();
                GUILayout.Label(f.sighting.vessel.Name, UIKit.Header);
                GUILayout.FlexibleSpace();
                // Altitude is appended for every location except the surface.
                GUILayout.Label(f.bodyName + " • " + LocationText.Of(f.location) +
                    (f.location != LocationCategory.Surface ? " • " + Fmt.Distance(f.altitude) : ""), UIKit.Label);
                GUILayout.EndHorizontal();

                // Hardware without a spec adds zero GPUs and zero VRAM but still counts toward the
                // number of computers.
                int gpus = f.scan.hardware.Sum(h => h.Spec != null ? h.Spec.TotalGpus : 0);
                double vram = f.scan.hardware.Sum(h => h.Spec != null ? h.Spec.TotalVramGB : 0.0);
                GUILayout.Label(f.scan.hardware.Count + " computers • " + gpus + " GPUs • " + Fmt.VramGB(vram) +
                    " VRAM • Connector: " + (f.scan.connectorCount > 0 ? "yes" : "none"), UIKit.Label);

                // Hardware is grouped by part title, and each group's configuration text comes
                // from its first item.
                foreach (var g in f.scan.hardware.GroupBy(h => h.partTitle))
                    GUILayout.Label("   " + g.Count() + "× " + g.Key +
                        (g.First().Spec != null ? "  (" + g.First().Spec.GpuConfigText + ")" : ""), UIKit.Small);

                // A blocked candidate shows only its reason and never offers Connect.
                if (f.blockedReason != null)
                {
                    GUILayout.Label(f.blockedReason, UIKit.Warn);
                }
                else if (connecting == f || (connecting != null && connecting.sighting.controllerId == f.sighting.controllerId))
                {
                    // The form appears for the pending candidate, whether matched by reference or,
                    // after a refresh, by controller id.
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Datacentre name", UIKit.Bold, GUILayout.Width(130f));
                    nameText = UIKit.TextField("dcName", nameText, GUILayout.Width(280f));

                    // Confirm is disabled while the name is empty or only whitespace; the
                    // untrimmed text is what goes to Register.
                    GUI.enabled = nameText.Trim().Length > 0;
                    if (GUILayout.Button("Confirm & connect", UIKit.Button, GUILayout.Width(150f)))
                    {
                        // When Register returns null, the form stays open so the player can try
                        // again.
                        var dc = DatacentreService.Register(f, nameText);
                        if (dc != null)
                        {
                            ScreenMessages.PostScreenMessage("Datacentre '" + dc.name + "' connected: " +
                                dc.ComputerCount + " computers, " + dc.GpuCount + " GPUs.", 5f, ScreenMessageStyle.UPPER_CENTER);
                            connecting = null;
                            Refresh();
                            GUI.enabled = true;
                            // The open horizontal and box groups are closed before breaking out,
                            // which keeps the GUILayout begin and end calls balanced and leaves
                            // the loop over the list that Refresh has just replaced.
                            GUILayout.EndHorizontal(); GUILayout.EndVertical();
                            break;      // the list has changed underneath us
                        }
                    }
                    // Re-enabled before Cancel so that Cancel still works while the name is empty.
                    GUI.enabled = true;
                    if (GUILayout.Button("Cancel", UIKit.SmallButton, GUILayout.Width(60f))) connecting = null;
                    GUILayout.EndHorizontal();
                }
                else
                {
                    if (f.scan.hardware.Count == 0)
                        GUILayout.Label("No computers detected on this vessel yet — you can still connect it and add hardware later by docking.", UIKit.Muted);

                    if (GUILayout.Button("Connect", UIKit.Button, GUILayout.Width(120f)))
                    {
                        connecting = f;
                        // The name box starts with the vessel's name, and pressing Connect on
                        // another candidate moves the form there.
                        nameText = f.sighting.vessel.Name;
                    }
                }

                GUILayout.EndVertical();
            }
        }
    }
}

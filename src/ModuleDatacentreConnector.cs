/*
 * Adds a persisted, player-toggleable network link to a datacentre part and shows the link range
 * and the cluster this vessel belongs to. The range comes from the scenario's settings when a
 * scenario exists and from default settings otherwise. In flight, both texts are refreshed once
 * every 30 frames.
 */
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// Optional network antenna for a datacentre. Links it to other company datacentres within the configured range.
    /// </summary>
    public class ModuleDatacentreConnector : PartModule
    {
        /// <summary>
        /// Saved with the vessel or craft and toggled from the part menu in both flight and the
        /// editor.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Network link")]
        [UI_Toggle(disabledText = "Disabled", enabledText = "Enabled")]
        public bool linkEnabled = true;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Link range")]
        public string rangeText = "";

        [KSPField(guiActive = true, guiName = "Cluster")]
        public string clusterText = "-";

        public override void OnStart(StartState state)
        {
            UpdateRangeText();
        }

        private void UpdateRangeText()
        {
            AICorpSettings s = AICorpScenario.Instance != null ? AICorpScenario.Instance.Settings : AICorpSettings.Defaults();
            rangeText = Fmt.Distance(s.EffectiveRangeMetres);
        }

        public void Update()
        {
            // For example, frames 30, 60 and 90 refresh; the 29 frames between are skipped. The
            // cluster text is rebuilt from NetworkService only on those frames.
            if (!HighLogic.LoadedSceneIsFlight || Time.frameCount % 30 != 0)
            {
                return;
            }
            UpdateRangeText();
            clusterText = NetworkService.DescribeClusterForVessel(vessel);
        }

        public override string GetModuleDisplayName()
        {
            return "Datacentre Connector";
        }

        public override string GetInfo()
        {
            // Always uses default settings, so the part info shows the default range and draw, not
            // values changed in a running scenario.
            AICorpSettings s = AICorpSettings.Defaults();
            return "Links this datacentre to other company datacentres for distributed compute.\n\n<b>Default link range:</b> " + Fmt.Distance(s.EffectiveRangeMetres) + " (configurable)\n<b>Power:</b> " + Fmt.Num(s.connectorDrawEC, "0.##") + " EC/s while the link is enabled and the datacentre is online.\n\nRange is measured between the actual positions of the two datacentres, so a Kerbin datacentre can reach Minmus, but interplanetary links (e.g. Kerbin–Duna) are far out of range.";
        }
    }
}

/*
 * Holds the simulation tuning used across the company services, built in layers. Defaults starts
 * from the field initializers and applies the first AICORP_SETTINGS node in the game database over
 * them. LoadFromSave then applies a save's SETTINGS node over those defaults, except that
 * heatScale from version-1 saves is discarded. Load reads every key with the field's current value
 * as fallback, so a missing key leaves the earlier layer in place. Save writes every field plus
 * the version.
 */
using System;

namespace KSPAICorp
{
    // Universe-wide simulation tuning. Defaults come from the bundled AICORP_SETTINGS
    // config node; values persisted in a save are loaded over them.
    public class AICorpSettings
    {
        public const int CurrentVersion = 2;

        /// <summary>
        /// Load never reads this, so it is only set by the initializer, Defaults and LoadFromSave;
        /// LoadFromSave reads the saved value directly from the node.
        /// </summary>
        public int version = CurrentVersion;

        // Network
        public double networkRangeKm = 150000;
        /// <summary>
        /// Upper bound on networkRangeKm when EffectiveRangeMetres is computed, whatever a config
        /// or save sets.
        /// </summary>
        public double maxNetworkRangeKm = 1000000;
        public double connectorBandwidthGBs = 25;
        public double connectorDistanceFalloff = 0.9;

        // Power
        public double powerScale = 0.25;
        public double controllerDrawEC = 0.1;
        public double connectorDrawEC = 0.5;
        public bool backgroundPower = true;
        public double backgroundSolarExposureOrbit = 0.6;
        public double backgroundSolarExposureSurface = 0.4;

        // Thermal
        public double heatScale = 1.0;
        public bool backgroundThermal = true;
        public double radiatorKWPerTransfer = 0.02;
        public double passiveCoolingFactor = 0.5;

        // Training
        public double trainingTimeScale = 1.0;
        public double computeEfficiency = 0.6;
        public double arithmeticIntensity = 150;
        public double memoryOverheadFraction = 0.1;
        public double memoryReservedGB = 0.4;
        public double commOverlap = 0.6;
        public double syncOverheadPerDoubling = 0.03;
        public double shutdownPenaltyFraction = 0.1;

        // Data cost: funds per billion training tokens
        public double dataCostPerBillionTokens = 25;

        // Model licensing: passive funds trickle from each model in proportion to its capability.
        public bool licensingEnabled = true;
        public double licensingFundsPerDayPerCapability = 15;

        // Progression
        public bool respectProgressionInSandbox;

        // Progression sandbox only: PFLOP-hours of compute buy research.
        public double sandboxResearchPerPflopHour = 20;

        /// <summary>
        /// Clamped into 0..maxNetworkRangeKm and converted to metres: with 150000 km and a cap of
        /// 1000000 km it gives 150,000,000 m, and a negative range gives 0.
        /// </summary>
        public double EffectiveRangeMetres => Math.Max(0, Math.Min(networkRangeKm, maxNetworkRangeKm)) * 1000;

        /// <summary>
        /// Must run before LoadFromSave, which keeps the value it finds here for heatScale when the
        /// save is version 1.
        /// </summary>
        public static AICorpSettings Defaults()
        {
            AICorpSettings s = new AICorpSettings();
            ConfigNode node = DefaultsNode();
            if (node != null) s.Load(node);
            // Load does not read a version key, so defaults are always stamped as the current
            // version.
            s.version = CurrentVersion;
            return s;
        }

        static ConfigNode DefaultsNode()
        {
            // With no game database, Defaults falls back to the field initializers alone.
            if (GameDatabase.Instance == null) return null;
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes(AICorpConstants.SettingsNodeName);
            // Only the first AICORP_SETTINGS node is used when several exist; none gives null and
            // no overrides.
            return nodes.Length > 0 ? nodes[0] : null;
        }

        // Settings stored in the save are authoritative.
        public void LoadFromSave(ConfigNode n)
        {
            // A SETTINGS node without a version key is treated as version 1.
            int savedVersion = CfgUtil.I(n, "version", 1);
            // Captured before Load overwrites it. With a default of 1.0 and a version-1 save
            // holding 3, Load sets 3 and the line below restores 1.0.
            double heatBefore = heatScale;
            Load(n);
            // Version-1 saves predate the current heat tuning: their heatScale is ignored
            // and the default kept.
            if (savedVersion < 2) heatScale = heatBefore;
            // After the upgrade the next Save writes version 2, so the heatScale saved then is
            // honoured on later loads.
            version = CurrentVersion;
        }

        public void Load(ConfigNode n)
        {
            // Each key's fallback is the field's current value, which lets Load layer over the
            // initializers, then the bundled node, then the save; keys here must match the names
            // Save writes.
            networkRangeKm = CfgUtil.D(n, "networkRangeKm", networkRangeKm);
            maxNetworkRangeKm = CfgUtil.D(n, "maxNetworkRangeKm", maxNetworkRangeKm);
            connectorBandwidthGBs = CfgUtil.D(n, "connectorBandwidthGBs", connectorBandwidthGBs);
            connectorDistanceFalloff = CfgUtil.D(n, "connectorDistanceFalloff", connectorDistanceFalloff);
            powerScale = CfgUtil.D(n, "powerScale", powerScale);
            controllerDrawEC = CfgUtil.D(n, "controllerDrawEC", controllerDrawEC);
            connectorDrawEC = CfgUtil.D(n, "connectorDrawEC", connectorDrawEC);
            backgroundPower = CfgUtil.B(n, "backgroundPower", backgroundPower);
            backgroundSolarExposureOrbit = CfgUtil.D(n, "backgroundSolarExposureOrbit", backgroundSolarExposureOrbit);
            backgroundSolarExposureSurface = CfgUtil.D(n, "backgroundSolarExposureSurface", backgroundSolarExposureSurface);
            backgroundThermal = CfgUtil.B(n, "backgroundThermal", backgroundThermal);
            radiatorKWPerTransfer = CfgUtil.D(n, "radiatorKWPerTransfer", radiatorKWPerTransfer);
            passiveCoolingFactor = CfgUtil.D(n, "passiveCoolingFactor", passiveCoolingFactor);
            trainingTimeScale = CfgUtil.D(n, "trainingTimeScale", trainingTimeScale);
            computeEfficiency = CfgUtil.D(n, "computeEfficiency", computeEfficiency);
            arithmeticIntensity = CfgUtil.D(n, "arithmeticIntensity", arithmeticIntensity);
            memoryOverheadFraction = CfgUtil.D(n, "memoryOverheadFraction", memoryOverheadFraction);
            memoryReservedGB = CfgUtil.D(n, "memoryReservedGB", memoryReservedGB);
            commOverlap = CfgUtil.D(n, "commOverlap", commOverlap);
            syncOverheadPerDoubling = CfgUtil.D(n, "syncOverheadPerDoubling", syncOverheadPerDoubling);
            shutdownPenaltyFraction = CfgUtil.D(n, "shutdownPenaltyFraction", shutdownPenaltyFraction);
            dataCostPerBillionTokens = CfgUtil.D(n, "dataCostPerBillionTokens", dataCostPerBillionTokens);
            licensingEnabled = CfgUtil.B(n, "licensingEnabled", licensingEnabled);
            licensingFundsPerDayPerCapability = CfgUtil.D(n, "licensingFundsPerDayPerCapability", licensingFundsPerDayPerCapability);
            respectProgressionInSandbox = CfgUtil.B(n, "respectProgressionInSandbox", respectProgressionInSandbox);
            sandboxResearchPerPflopHour = CfgUtil.D(n, "sandboxResearchPerPflopHour", sandboxResearchPerPflopHour);
            // Read last, but LoadFromSave may restore the earlier value for version-1 saves.
            heatScale = CfgUtil.D(n, "heatScale", heatScale);
        }

        public void Save(ConfigNode n)
        {
            // Writes the same keys Load reads plus version, which LoadFromSave needs to tell old
            // saves from current ones.
            CfgUtil.Set(n, "version", version);
            CfgUtil.Set(n, "networkRangeKm", networkRangeKm);
            CfgUtil.Set(n, "maxNetworkRangeKm", maxNetworkRangeKm);
            CfgUtil.Set(n, "connectorBandwidthGBs", connectorBandwidthGBs);
            CfgUtil.Set(n, "connectorDistanceFalloff", connectorDistanceFalloff);
            CfgUtil.Set(n, "powerScale", powerScale);
            CfgUtil.Set(n, "heatScale", heatScale);
            CfgUtil.Set(n, "controllerDrawEC", controllerDrawEC);
            CfgUtil.Set(n, "connectorDrawEC", connectorDrawEC);
            CfgUtil.Set(n, "backgroundPower", backgroundPower);
            CfgUtil.Set(n, "backgroundSolarExposureOrbit", backgroundSolarExposureOrbit);
            CfgUtil.Set(n, "backgroundSolarExposureSurface", backgroundSolarExposureSurface);
            CfgUtil.Set(n, "backgroundThermal", backgroundThermal);
            CfgUtil.Set(n, "radiatorKWPerTransfer", radiatorKWPerTransfer);
            CfgUtil.Set(n, "passiveCoolingFactor", passiveCoolingFactor);
            CfgUtil.Set(n, "trainingTimeScale", trainingTimeScale);
            CfgUtil.Set(n, "computeEfficiency", computeEfficiency);
            CfgUtil.Set(n, "arithmeticIntensity", arithmeticIntensity);
            CfgUtil.Set(n, "memoryOverheadFraction", memoryOverheadFraction);
            CfgUtil.Set(n, "memoryReservedGB", memoryReservedGB);
            CfgUtil.Set(n, "commOverlap", commOverlap);
            CfgUtil.Set(n, "syncOverheadPerDoubling", syncOverheadPerDoubling);
            CfgUtil.Set(n, "shutdownPenaltyFraction", shutdownPenaltyFraction);
            CfgUtil.Set(n, "dataCostPerBillionTokens", dataCostPerBillionTokens);
            CfgUtil.Set(n, "licensingEnabled", licensingEnabled);
            CfgUtil.Set(n, "licensingFundsPerDayPerCapability", licensingFundsPerDayPerCapability);
            CfgUtil.Set(n, "respectProgressionInSandbox", respectProgressionInSandbox);
            CfgUtil.Set(n, "sandboxResearchPerPflopHour", sandboxResearchPerPflopHour);
        }
    }
}

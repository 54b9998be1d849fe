/*
 * String constants shared across the add-on: its id, display name and folder, the icon and logo
 * folder paths, node names for GPUs, hardware, tech tiers, settings, precisions and architectures,
 * and the electric charge resource name.
 */
namespace KSPAICorp
{
    public static class AICorpConstants
    {
        public const string ModId = "KSPAICorporation";
        public const string ModName = "KSP AI Corporation";
        public const string ModFolder = "KSPAICorporation";

        public const string IconFolder = "KSPAICorporation/Icons/";
        public const string LogoFolder = "KSPAICorporation/Logos/";

        public const string GpuNodeName = "AICORP_GPU";
        public const string HardwareNodeName = "AICORP_HARDWARE";
        public const string TechTierNodeName = "AICORP_TECH_TIER";
        public const string SettingsNodeName = "AICORP_SETTINGS";

        public const string PrecisionNodeName = "AICORP_PRECISION";
        public const string ArchitectureNodeName = "AICORP_ARCHITECTURE";

        public const string ElectricCharge = "ElectricCharge";
    }
}

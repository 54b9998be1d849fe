/*
 * Decides which compute-hardware tiers the player may use and hides the parts of locked tiers in
 * the editor. Outside sandbox, a tier counts as unlocked when its R&D tech node is Available. In
 * sandbox with progression on, unlocked tier ids live in the scenario and are bought with points
 * earned from online datacentres' training TFLOPS. EditorFilter installs an exclude filter that
 * consults IsPartAllowed, and a successful purchase refreshes that list through RefreshIfActive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// Links part progression to compute hardware.
    ///
    /// Career and Science: a hardware tier is unlocked once its R&amp;D tech node is available.
    ///
    /// Sandbox: compute research points are earned by operating datacentres and are spent to unlock tiers. Tier unlocks
    /// persist in sandboxUnlockedTiers.
    /// </summary>
    public static class ResearchService
    {
        public static bool IsSandbox
        {
            // False when no game is loaded, so the tech-tree and progression checks then follow
            // the non-sandbox paths.
            get { return HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX; }
        }

        public static bool UsesTechTree
        {
            get { return !IsSandbox && ResearchAndDevelopment.Instance != null; }
        }

        public static bool SandboxProgressionActive
        {
            get
            {
                AICorpScenario scn = AICorpScenario.Instance;
                // True only in sandbox with a live scenario whose respectProgressionInSandbox is
                // set.
                return IsSandbox && scn != null && scn.Settings.respectProgressionInSandbox;
            }
        }

        public static bool IsTierUnlocked(TechTier tier)
        {
            // A null tier, or one costing nothing, is always unlocked whatever the game mode.
            if (tier == null || tier.scienceCost <= 0)
            {
                return true;
            }
            if (IsSandbox)
            {
                AICorpScenario scn = AICorpScenario.Instance;
                // Sandbox with no scenario, or with progression off, unlocks every tier.
                if (scn == null || !scn.Settings.respectProgressionInSandbox)
                {
                    return true;
                }
                return scn.sandboxUnlockedTiers.Contains(tier.id);
            }
            if (ResearchAndDevelopment.Instance == null)
            {
                // With no R&D instance, every tier is treated as unlocked.
                return true;
            }
            // Only the Available state counts; any other tech state keeps the tier locked.
            return ResearchAndDevelopment.GetTechnologyState(tier.techNode) == RDTech.State.Available;
        }

        /// <summary>Tier a datacentre hardware part belongs to, or null for non-datacentre parts.</summary>
        public static TechTier TierForPart(AvailablePart ap)
        {
            if (ap == null || ap.partPrefab == null)
            {
                return null;
            }
            // Uses the first module implementing IAIComputeHardware; the tier comes from its spec
            // through HardwareCatalogue.
            foreach (PartModule m in ap.partPrefab.Modules)
            {
                if (m is IAIComputeHardware hw)
                {
                    return HardwareCatalogue.TierFor(hw.Spec);
                }
            }
            return null;
        }

        /// <summary>True for parts the player may use. Non-datacentre parts are always allowed.</summary>
        public static bool IsPartAllowed(AvailablePart ap)
        {
            TechTier tier = TierForPart(ap);
            return tier == null || IsTierUnlocked(tier);
        }

        /// <summary>Tiers unlock in order: a tier can only be bought once the previous one is unlocked.</summary>
        public static bool PrerequisitesMet(TechTier tier)
        {
            IList<TechTier> tiers = HardwareCatalogue.Tiers;
            // IndexOf gives -1 for a tier not in the list and 0 for the first; both count as met.
            // For example, index 2 requires tiers[1] to be unlocked.
            int i = tiers.IndexOf(tier);
            return i <= 0 || IsTierUnlocked(tiers[i - 1]);
        }

        public static bool TrySandboxUnlock(TechTier tier, out string error)
        {
            error = null;
            AICorpScenario scn = AICorpScenario.Instance;
            if (scn == null || !SandboxProgressionActive)
            {
                error = "Sandbox progression is not enabled.";
                return false;
            }
            // Checks run in order: mode, already unlocked, prerequisite, then cost. The first
            // failure sets the error text.
            if (IsTierUnlocked(tier))
            {
                error = "Already unlocked.";
                return false;
            }
            if (!PrerequisitesMet(tier))
            {
                error = "Unlock the previous tier first.";
                return false;
            }
            // Small tolerance for floating-point accumulation.
            if (scn.sandboxResearchPoints + 1e-6 < tier.scienceCost)
            {
                error = "Not enough research points.";
                return false;
            }
            // Points are deducted and the tier id recorded together, after every check has passed.
            scn.sandboxResearchPoints -= tier.scienceCost;
            scn.sandboxUnlockedTiers.Add(tier.id);
            AICorpLog.Info("Sandbox research unlocked tier " + tier.id);
            // Refreshes the editor list so the newly unlocked parts appear at once.
            EditorFilter.RefreshIfActive();
            return true;
        }

        /// <summary>Research accrued per second by online datacentres, converted from training TFLOPS.</summary>
        public static double SandboxPointsPerSecond(CompanyState company, AICorpSettings s)
        {
            if (company == null)
            {
                return 0;
            }
            double tflops = company.datacentres.Where(d => d.IsOnline).Sum(d => d.TrainingTFlops);
            // TFLOPS become PFLOPS, then the hourly rate becomes per second. For example, 500
            // TFLOPS at 10 points per PFLOP-hour gives 5 points an hour, about 0.00139 a second.
            return tflops / 1000.0 * s.sandboxResearchPerPflopHour / 3600.0;
        }
    }

    /// <summary>
    /// Hides datacentre parts whose tier has not been unlocked while sandbox progression is active.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class EditorFilter : MonoBehaviour
    {
        /// <summary>
        /// The same name is used to remove the filter on destroy.
        /// </summary>
        private const string FilterName = "AICorpResearchFilter";
        /// <summary>
        /// Set in Awake so the static RefreshIfActive can reach the live editor instance.
        /// </summary>
        private static EditorFilter instance;
        /// <summary>
        /// Only a filter that was actually added is removed on destroy.
        /// </summary>
        private bool installed;

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            if (EditorPartList.Instance == null)
            {
                return;
            }
            // A part is kept while sandbox progression is off or its tier is allowed. The test is
            // evaluated on each refresh, so setting changes take effect at the next Refresh.
            EditorPartList.Instance.ExcludeFilters.AddFilter(new EditorPartListFilter<AvailablePart>(FilterName, ap => !ResearchService.SandboxProgressionActive || ResearchService.IsPartAllowed(ap), ""));
            installed = true;
            EditorPartList.Instance.Refresh();
        }

        private void OnDestroy()
        {
            if (installed && EditorPartList.Instance != null)
            {
                EditorPartList.Instance.ExcludeFilters.RemoveFilter(FilterName);
            }
            // Clears the static only if it still points to this instance.
            if (instance == this)
            {
                instance = null;
            }
        }

        public static void RefreshIfActive()
        {
            // Does nothing outside the editor or before Awake, so it can be called from any scene.
            if (instance != null && EditorPartList.Instance != null)
            {
                EditorPartList.Instance.Refresh();
            }
        }
    }
}

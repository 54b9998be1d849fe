/*
 * Registers the add-on with the toolbar library once, when the main menu first starts.
 */
using ToolbarControl_NS;
using UnityEngine;

namespace KSPAICorp
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class AICorpToolbarRegistration : MonoBehaviour
    {
        void Start()
        {
            ToolbarControl.RegisterMod(AICorpConstants.ModId, AICorpConstants.ModName, false, true, false);
        }
    }
}

/*
 * Builds the corporation's in-game window and a part category for the vehicle editors. AICorpUI
 * creates the founding view and the seven tabs in Awake and registers a toolbar button in Start.
 * On each OnGUI pass it draws one of three things, chosen from AICorpScenario.Instance and its
 * Company: a message that the corporation is unavailable, the founding view, or the header with
 * the tab strip and the active tab. The static instance lets OpenFor and the founding view steer
 * the window, and an OpenFor that comes before Awake is kept in pendingFocusControllerId until
 * Start. EditorCategory stays alive across scenes and adds its filters each time the editor
 * toolbar reports ready.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>The AI Corporation window, reached through its own toolbar button
    /// (Space Centre, flight and map view, Tracking Station and the VAB/SPH).  On first
    /// launch there is no company yet, so it opens on the founding screen: a name, a
    /// colour and a logo.  After that it is the corporation's normal tabbed window,
    /// whose tab content scrolls.
    /// The window is hidden while KSP's own UI is hidden (F2), and — like every in-game
    /// text field — taking the keyboard away while a text field is focused is done
    /// through an input lock, so no plane or rocket can be steered while typing a name.</summary>
    [KSPAddon(KSPAddon.Startup.AllGameScenes, false)]
    public class AICorpUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an older window cannot wipe out a newer one.
        /// </summary>
        static AICorpUI instance;

        /// <summary>Focus requests that arrive before the UI exists (scenes start their
        /// MonoBehaviours in an undocumented order).  Resolved in Start().</summary>
        static string pendingFocusControllerId;

        ToolbarControl_NS.ToolbarControl toolbar;
        bool visible;
        bool uiHidden;
        Rect windowRect = new Rect(160, 90, 980, 660);
        /// <summary>
        /// Comes from a fixed string, so the IMGUI window keeps the same id on every frame of the
        /// run.
        /// </summary>
        readonly int windowId = "KSPAICorp.MainWindow".GetHashCode();

        // Keyboard lock while one of our text fields has the keyboard (see OnGUI).
        const string InputLockId = "KSPAICorp_TextInput";
        /// <summary>
        /// Records whether our lock is registered, so SetLock and ClearLock call InputLockManager
        /// only when the state really changes rather than on every OnGUI pass.
        /// </summary>
        bool lockSet;

        readonly List<AICorpTab> tabs = new List<AICorpTab>();
        /// <summary>
        /// Index into tabs. Tabs are only ever added, and only in Awake, so the index stays in
        /// range.
        /// </summary>
        int activeTab;
        FoundingView founding;
        /// <summary>
        /// One scroll position is shared by all tabs, so switching tabs keeps the previous offset.
        /// </summary>
        Vector2 scroll;

        public static AICorpUI Instance { get { return instance; } }

        /// <summary>
        /// The order of the tabs here is the order of the buttons in the strip. The hide and show
        /// handlers added here are removed again in OnDestroy.
        /// </summary>
        void Awake()
        {
            instance = this;
            founding = new FoundingView();
            tabs.Add(new DashboardTab());
            tabs.Add(new HardwareTab());
            tabs.Add(new DatacentresTab());
            tabs.Add(new ModelsTab());
            tabs.Add(new ConnectionsTab());
            tabs.Add(new ResearchTab());
            tabs.Add(new SettingsTab());
            GameEvents.onHideUI.Add(OnHideUI);
            GameEvents.onShowUI.Add(OnShowUI);
        }

        void Start()
        {
            const ApplicationLauncher.AppScenes where = ApplicationLauncher.AppScenes.FLIGHT |
                ApplicationLauncher.AppScenes.MAPVIEW |
                ApplicationLauncher.AppScenes.TRACKSTATION | ApplicationLauncher.AppScenes.SPACECENTER |
                ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH;
            // SetVisible changes the button only when its buttonActive state differs from the
            // requested visibility, which keeps the window and the button in step.
            toolbar = gameObject.AddComponent<ToolbarControl_NS.ToolbarControl>();
            toolbar.AddToAllToolbars(
                delegate { SetVisible(true); },
                delegate { SetVisible(false); },
                where,
                AICorpConstants.ModId,
                "aicorpButton",
                AICorpConstants.IconFolder + "AICorp_toolbar_38",
                AICorpConstants.IconFolder + "AICorp_toolbar_24",
                AICorpConstants.ModName);
            // Replays an OpenFor that came before Awake. It runs after the toolbar is created, so
            // SetVisible can also update the button.
            if (pendingFocusControllerId != null)
                OpenFor(pendingFocusControllerId);
        }

        void OnDestroy()
        {
            GameEvents.onHideUI.Remove(OnHideUI);
            GameEvents.onShowUI.Remove(OnShowUI);
            ClearLock();
            if (toolbar != null) { toolbar.OnDestroy(); Destroy(toolbar); }
            if (instance == this) instance = null;
        }

        // As with closing, OnGUI returns early while the UI is hidden and would never reach its
        // own ClearLock; once shown, it sets the lock again if a field still has the keyboard.
        void OnHideUI() { uiHidden = true; ClearLock(); }
        void OnShowUI() { uiHidden = false; }

        /// <summary>
        /// Closing clears the lock here because OnGUI returns early while the window is closed and
        /// would never reach its own ClearLock.
        /// </summary>
        public void SetVisible(bool v)
        {
            visible = v;
            if (!v)
                ClearLock();
            if (toolbar != null)
            {
                if (v && !toolbar.buttonActive) toolbar.SetTrue(false);
                if (!v && toolbar.buttonActive) toolbar.SetFalse(false);
            }
        }

        /// <summary>Open the window and show the tab that owns this datacentre (its
        /// datacentre page, preselected) or the connections tab.</summary>
        public static void OpenFor(string controllerId)
        {
            // Only the latest request is kept: a newer call overwrites an earlier pending id.
            if (instance == null) { pendingFocusControllerId = controllerId; return; }
            pendingFocusControllerId = null;
            instance.SetVisible(true);
            var sc = AICorpScenario.Instance;
            // With no scenario or no company the window still opens, on the unavailable or
            // founding view, and the active tab is left unchanged.
            if (sc == null || sc.Company == null) return;
            // A known datacentre id selects the datacentres tab and focuses that datacentre. Any
            // other id, such as a controller not yet connected, selects the connections tab and
            // refreshes it. The loop checks every tab, so the last matching tab wins.
            var dc = sc.Company.FindDatacentre(controllerId);
            for (int i = 0; i < instance.tabs.Count; i++)
            {
                if (dc != null && instance.tabs[i] is DatacentresTab)
                {
                    instance.activeTab = i;
                    ((DatacentresTab)instance.tabs[i]).Focus(controllerId);
                }
                if (dc == null && instance.tabs[i] is ConnectionsTab)
                {
                    instance.activeTab = i;
                    ((ConnectionsTab)instance.tabs[i]).Refresh();
                }
            }
        }

        /// <summary>Show the tab of the given type (called when the founding screen
        /// completes, so the first thing the player sees is the dashboard).</summary>
        public void SelectTab<T>() where T : AICorpTab
        {
            // If several tabs match T the last one is chosen. If none match, activeTab stays as it
            // was.
            for (int i = 0; i < tabs.Count; i++)
                if (tabs[i] is T) activeTab = i;
        }

        void OnGUI()
        {
            if (!visible || uiHidden) return;
            UIKit.Ensure();
            // The game's skin is applied only while this window is drawn, and the previous skin is
            // restored straight after, so other IMGUI drawing keeps its own skin.
            var prevSkin = GUI.skin;
            GUI.skin = HighLogic.Skin;
            // The returned rect may have been dragged, so it is stored to keep the window's
            // position from frame to frame. The fixed width and height keep the window at 980 by
            // 660 whatever the tab content.
            windowRect = ClickThroughFix.ClickThruBlocker.GUILayoutWindow(
                windowId, windowRect, DrawWindow, AICorpConstants.ModName,
                GUILayout.Width(980), GUILayout.Height(660));
            GUI.skin = prevSkin;
            // While a text field of ours has the keyboard, no other part of KSP may act
            // on the same keystrokes — a plane or rocket must not be steerable while
            // typing.  The lock exists exactly while a text field is focused.
            if (UIKit.IsTextFieldFocused) SetLock(); else ClearLock();
        }

        void SetLock()
        {
            if (lockSet) return;
            InputLockManager.SetControlLock(
                ControlTypes.ALL_SHIP_CONTROLS | ControlTypes.MAIN_MENU | ControlTypes.TIMEWARP |
                ControlTypes.CAMERACONTROLS | ControlTypes.MAIN_CAMERA_CONTROLS |
                ControlTypes.CAMERACONTROLTOGGLE | ControlTypes.VESSEL_SWITCHING |
                ControlTypes.MANEUVER | ControlTypes.ACTIONS_ALL | ControlTypes.WARPEFFECTS |
                ControlTypes.EVA_INPUT | ControlTypes.EDITOR_POD_PICK,
                InputLockId);
            lockSet = true;
        }

        void ClearLock()
        {
            if (!lockSet) return;
            InputLockManager.RemoveControlLock(InputLockId);
            lockSet = false;
        }

        /// <summary>
        /// The Close row is drawn in all three states, so the window can always be closed.
        /// </summary>
        void DrawWindow(int id)
        {
            var sc = AICorpScenario.Instance;
            GUILayout.BeginVertical();
            if (sc == null)
            {
                GUILayout.Label("The AI Corporation is not available in this scene.", UIKit.Wrap);
            }
            else if (sc.Company == null)
            {
                founding.Draw(sc, this);
            }
            else
            {
                DrawHeader(sc.Company);
                GUILayout.BeginHorizontal();
                for (int i = 0; i < tabs.Count; i++)
                {
                    if (GUILayout.Button(tabs[i].Title, i == activeTab ? UIKit.TabOn : UIKit.TabOff))
                    {
                        activeTab = i;
                        // OnSelected runs only when the player clicks a tab. OpenFor and SelectTab
                        // change activeTab without calling it.
                        tabs[i].OnSelected();
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(4);
                scroll = GUILayout.BeginScrollView(scroll);
                // A tab that throws is reported inside the window and logged. Because the
                // exception does not escape, EndScrollView and the later End calls still pair up
                // and the Close row is still drawn.
                try { tabs[activeTab].Draw(sc, this); }
                catch (Exception ex) { GUILayout.Label("UI error: " + ex.Message, UIKit.Bad); AICorpLog.Exception("Tab draw", ex); }
                GUILayout.EndScrollView();
            }
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", UIKit.Button, GUILayout.Width(90))) SetVisible(false);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Only the top 24 pixels, the title bar, act as a drag handle. The width of 10000
            // simply covers any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        void DrawHeader(CompanyState c)
        {
            GUILayout.BeginHorizontal();
            var logo = LogoLibrary.Get(c.logoUrl);
            // The logo's space is reserved even when LogoLibrary.Get returns null, so the name and
            // founding date stay in the same place.
            var r = GUILayoutUtility.GetRect(80, 50, GUILayout.Width(80), GUILayout.Height(50));
            if (logo != null) GUI.DrawTexture(r, logo, ScaleMode.ScaleToFit);
            GUILayout.BeginVertical();
            GUILayout.Label(c.name, UIKit.Title);
            GUILayout.Label("Founded " + Fmt.Date(c.foundedUT), UIKit.Muted);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            UIKit.ColorBar(c.color, 4);
            GUILayout.Space(4);
        }
    }

    /// <summary>One tab of the corporation window.</summary>
    public abstract class AICorpTab
    {
        /// <summary>
        /// Title is the text of the tab's button. Draw is called inside the shared scroll view on
        /// every pass while the tab is active, and OnSelected after a click on its button.
        /// </summary>
        public abstract string Title { get; }
        public abstract void Draw(AICorpScenario sc, AICorpUI ui);
        public virtual void OnSelected() { }
    }

    /// <summary>Shown when there is no company yet (first time): a name, a colour and
    /// a logo for the empire.</summary>
    public class FoundingView
    {
        /// <summary>
        /// The form's state lives in fields because IMGUI redraws the whole form on every pass. One
        /// view object is kept by the window, so typed values survive between frames.
        /// </summary>
        string name = "";
        Color color = new Color(0.25f, 0.6f, 1f);
        readonly LogoPicker logoPicker = new LogoPicker();
        string logo;

        public void Draw(AICorpScenario sc, AICorpUI ui)
        {
            // Falls back to the library's default on the first draw, so the picker starts with a
            // selection.
            if (logo == null) logo = LogoLibrary.Default;
            GUILayout.Label("Found your AI company", UIKit.Title);
            GUILayout.Label("Build computers and servers, launch them as datacentres anywhere " +
                "in the Kerbol system, and grow an AI empire — while you keep flying normal missions.", UIKit.Wrap);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Company name", UIKit.Bold, GUILayout.Width(120));
            name = UIKit.TextField("companyName", name, GUILayout.Width(320));
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            GUILayout.Label("Company colour", UIKit.Bold);
            color = ColorPicker.Draw(color);
            GUILayout.Space(6);
            GUILayout.Label("Company logo", UIKit.Bold);
            logo = logoPicker.Draw(logo, 190f);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // A name made only of spaces counts as empty. For example "   " trims to length 0 and
            // keeps the button disabled.
            bool ok = !string.IsNullOrEmpty(name) && name.Trim().Length > 0;
            GUI.enabled = ok;
            if (GUILayout.Button(ok ? "Found " + name.Trim() : "Enter a name to continue", UIKit.Button, GUILayout.Width(260), GUILayout.Height(32)))
            {
                sc.FoundCompany(name, color, logo);
                ScreenMessages.PostScreenMessage(name.Trim() + " has been founded!", 4f, ScreenMessageStyle.UPPER_LEFT);
                // Selects the dashboard, so it is the tab shown once the window draws its tabbed
                // view.
                ui.SelectTab<DashboardTab>();
            }
            // GUI.enabled is global IMGUI state, so it must be reset here. Otherwise the Close
            // button and everything drawn after it would stay disabled.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>Registers an "AI Corp" category in the VAB/SPH part palette so the
    /// mod's hardware is easy to find.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class EditorCategory : MonoBehaviour
    {
        void Awake()
        {
            // Created once at the main menu and kept across scenes, so the handler stays
            // registered for every later visit to the editors.
            DontDestroyOnLoad(this);
            GameEvents.onGUIEditorToolbarReady.Add(AddCategory);
        }

        void OnDestroy()
        {
            GameEvents.onGUIEditorToolbarReady.Remove(AddCategory);
        }

        void AddCategory()
        {
            try
            {
                var icon = GameDatabase.Instance.GetTexture(AICorpConstants.IconFolder + "AICorp_toolbar_38", false);
                // Without the icon texture, no category is added at all.
                if (icon == null) return;
                var iconWrapper = new RUI.Icons.Selectable.Icon("AICorpIcon", icon, icon, true);
                var cat = KSP.UI.Screens.PartCategorizer.AddCustomFilter("AICorporation", AICorpConstants.ModName,
                    iconWrapper, new Color(0.25f, 0.6f, 1f));
                // Two subcategories match parts by name prefix: all prefixed parts, and
                // infrastructure, which is every prefixed part that is neither a tower nor a
                // server. The tower and server subcategories go by the hardware kind of the
                // prefab's ModuleAIComputer.
                KSP.UI.Screens.PartCategorizer.AddCustomSubcategoryFilter(cat, "AICorpAll", "All AI hardware", iconWrapper, ap => IsModPart(ap));
                KSP.UI.Screens.PartCategorizer.AddCustomSubcategoryFilter(cat, "AICorpTowers", "Tower PCs", iconWrapper, ap => IsKind(ap, HardwareKind.Tower));
                KSP.UI.Screens.PartCategorizer.AddCustomSubcategoryFilter(cat, "AICorpServers", "Servers", iconWrapper, ap => IsKind(ap, HardwareKind.Server));
                KSP.UI.Screens.PartCategorizer.AddCustomSubcategoryFilter(cat, "AICorpInfra", "Datacentre infrastructure", iconWrapper, ap => IsModPart(ap) && !IsKind(ap, HardwareKind.Tower) && !IsKind(ap, HardwareKind.Server));
            }
            catch (Exception ex) { AICorpLog.Exception("Could not add editor category", ex); }
        }

        static bool IsModPart(AvailablePart ap)
        {
            return ap != null && ap.name != null && (ap.name.StartsWith("AICorp.") || ap.name.StartsWith("AICorp_"));
        }

        static bool IsKind(AvailablePart ap, HardwareKind kind)
        {
            if (ap == null || ap.partPrefab == null) return false;
            // Only the first ModuleAIComputer on the prefab is checked. A part without one, or
            // whose Spec is null, matches no kind.
            var m = ap.partPrefab.Modules.GetModule<ModuleAIComputer>(0);
            return m != null && m.Spec != null && m.Spec.kind == kind;
        }
    }
}

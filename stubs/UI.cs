// Stand-in for the game's editor part list and categories, the stock toolbar's scenes, the toolbar
// library (ToolbarControl) and the ClickThroughFix window helper.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RUI.Icons.Selectable
{
    public class Icon
    {
        public string name;
        public Texture iconNormal, iconSelected;
        public Icon(string name, Texture iconNormal, Texture iconSelected, bool simple = false) { this.name = name; this.iconNormal = iconNormal; this.iconSelected = iconSelected; }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, MAINMENU = 64, ALWAYS = 127 }
    }

    public class EditorPartListFilter<T>
    {
        public string filterName, reason;
        public Func<T, bool> criteria;
        public EditorPartListFilter(string name, Func<T, bool> criteria, string reason = "") { filterName = name; this.criteria = criteria; this.reason = reason; }
    }

    public class EditorPartListFilterList<T>
    {
        public readonly List<EditorPartListFilter<T>> filters = new List<EditorPartListFilter<T>>();
        public void AddFilter(EditorPartListFilter<T> f) { filters.RemoveAll(x => x.filterName == f.filterName); filters.Add(f); }
        public void RemoveFilter(string name) { filters.RemoveAll(x => x.filterName == name); }
        public bool Accepts(T item) { return filters.TrueForAll(f => f.criteria(item)); }
    }

    /// <summary>The editor's part list: the parts that pass every exclude filter, listed again on Refresh.</summary>
    public class EditorPartList
    {
        public static EditorPartList Instance;
        public EditorPartListFilterList<AvailablePart> ExcludeFilters = new EditorPartListFilterList<AvailablePart>();
        public List<AvailablePart> Shown = new List<AvailablePart>();
        public void Refresh() { Shown = PartLoader.LoadedPartsList.FindAll(ExcludeFilters.Accepts); }
    }

    public static class PartCategorizer
    {
        public class Category
        {
            public string button;
            public string displayName;
            public RUI.Icons.Selectable.Icon icon;
            public Color colour;
            public List<Category> subcategories = new List<Category>();
            public Func<AvailablePart, bool> exclusionFilter;
        }

        public static readonly List<Category> filters = new List<Category>();

        public static Category AddCustomFilter(string name, string displayName, RUI.Icons.Selectable.Icon icon, Color colour)
        {
            var c = new Category { button = name, displayName = displayName, icon = icon, colour = colour };
            filters.Add(c);
            return c;
        }

        public static Category AddCustomSubcategoryFilter(Category parent, string name, string displayName, RUI.Icons.Selectable.Icon icon, Func<AvailablePart, bool> filter)
        {
            var c = new Category { button = name, displayName = displayName, icon = icon, exclusionFilter = filter };
            parent.subcategories.Add(c);
            return c;
        }
    }
}

namespace ToolbarControl_NS
{
    /// <summary>One toolbar button; the host clicks it, which flips it and calls onTrue or onFalse.</summary>
    public class ToolbarControl : MonoBehaviour
    {
        public static readonly List<ToolbarControl> All = new List<ToolbarControl>();
        public static readonly Dictionary<string, string> Registered = new Dictionary<string, string>();

        public bool buttonActive;
        public KSP.UI.Screens.ApplicationLauncher.AppScenes scenes;
        public string nameSpace, toolbarId, largeIcon, smallIcon, toolTip;
        Action onTrue, onFalse;

        public static bool RegisterMod(string nameSpace, string displayName = "", bool useBlizzy = false, bool useStock = true, bool noneAllowed = true)
        {
            if (Registered.ContainsKey(nameSpace)) return false;
            Registered[nameSpace] = displayName;
            return true;
        }

        public void AddToAllToolbars(Action onTrue, Action onFalse, KSP.UI.Screens.ApplicationLauncher.AppScenes scenes,
            string nameSpace, string toolbarId, string largeIcon, string smallIcon, string toolTip = "")
        {
            this.onTrue = onTrue; this.onFalse = onFalse; this.scenes = scenes; this.nameSpace = nameSpace;
            this.toolbarId = toolbarId; this.largeIcon = largeIcon; this.smallIcon = smallIcon; this.toolTip = toolTip;
            All.Add(this);
        }

        public void Click() { if (buttonActive) SetFalse(true); else SetTrue(true); }
        public void SetTrue(bool makeCall = false) { buttonActive = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = false) { buttonActive = false; if (makeCall && onFalse != null) onFalse(); }
        public void OnDestroy() { All.Remove(this); }
    }
}

namespace ClickThroughFix
{
    public static class ClickThruBlocker
    {
        /// <summary>
        /// The window function is called once directly and the rect comes back unchanged, whereas
        /// the real helper goes through Unity's GUILayout.Window, which runs the layout and can
        /// resize the rect to fit its contents.
        /// </summary>
        public static Rect GUILayoutWindow(int id, Rect rect, GUI.WindowFunction func, string title, params GUILayoutOption[] options)
        {
            GUIRecorder.Record("[window]", title);
            func(id);
            return rect;
        }
    }
}

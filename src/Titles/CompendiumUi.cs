/*
 * Builds the UGUI pieces of the Compendium page. Small helpers create RectTransforms, images and
 * TextMeshPro labels, and either pin them by top-left offsets or stretch them over a parent.
 * NewDropdown first tries to copy a suitable dropdown from the settings window prefab, then strips
 * the copy's foreign scripts, root layout components and toggle listeners. When there is no
 * source, or the copy throws, Build assembles an equivalent dropdown from scratch. Either result
 * comes back with no listeners, no navigation and no options; SetOptions fills it later,
 * rebuilding only when the joined labels differ from the signature the caller keeps.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LordsLadies.Titles;

// Build the Compendium page out of Valheim's own controls wherever we can.
//
// Cloning the settings window's own Dropdown carries the game's look and list with it; where
// no such dropdown can be found or cloned, the page builds a plain one of its own.
internal static class CompendiumUi
{
    internal static RectTransform NewRect(string name, Transform parent)
    {
        // The new object takes its parent's layer so it renders with the same layer as the
        // hierarchy it joins.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rt = (RectTransform)go.transform;
        // Passing false for worldPositionStays keeps the default local position, rotation and
        // scale instead of compensating for the parent's transform.
        rt.SetParent(parent, false);
        return rt;
    }

    internal static Image NewImage(string name, Transform parent, Sprite sprite, Color color)
    {
        var img = NewRect(name, parent).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        // Sliced is used only when the sprite has nine-slice borders; a null sprite or a
        // borderless one draws as Simple, so a null sprite gives a plain tinted rectangle.
        img.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        img.color = color;
        // Images start as non-raycast so decorative pieces never swallow clicks; Build turns this
        // back on only for the list item background its toggle needs.
        img.raycastTarget = false;
        return img;
    }

    internal static TextMeshProUGUI NewText(string name, Transform parent, TMP_Text like, float size,
        TextAlignmentOptions align, Color color)
    {
        var t = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        // Only the font and its shared material are borrowed from like; size, alignment and colour
        // always come from the arguments, and with like null the component keeps its own default
        // font.
        if (like != null)
        {
            if (like.font != null) t.font = like.font;
            if (like.fontSharedMaterial != null) t.fontSharedMaterial = like.fontSharedMaterial;
        }
        t.fontSize = size;
        t.alignment = align;
        t.color = color;
        t.raycastTarget = false;
        t.richText = true;
        // Normal wrapping with Overflow lets long text break onto more lines and spill past the
        // rect rather than being cut; Fit later switches dropdown labels to one line with an
        // ellipsis.
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Overflow;
        return t;
    }

    /// <summary>
    /// Positions from the parent's top-left corner with y growing downwards: Place(rt, 10, 40, 200,
    /// 30) puts the rect's top-left 10 right and 40 down from the parent's top-left, 200 by 30,
    /// whatever the parent's size.
    /// </summary>
    internal static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// Fills the parent minus inset on every side; with inset 3, a 300 by 240 parent gives a 294 by
    /// 234 rect that follows the parent when it resizes.
    /// </summary>
    internal static void Stretch(RectTransform rt, float inset = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }

    // The page builds no controls of its own once a cloned dropdown comes back.
    internal static TMP_Dropdown NewDropdown(string name, Transform parent, TMP_Text like, Sprite face, Sprite listBack)
    {
        // CloneVanilla returns null rather than throwing, so the hand-built fallback runs whenever
        // the settings prefab is absent or copying it fails.
        var dd = CloneVanilla(name, parent, like);
        if (dd == null) dd = Build(name, parent, like, face, listBack);

        // A fresh event drops every listener the cloned dropdown carried, so only handlers the
        // caller adds afterwards react to value changes.
        dd.onValueChanged = new TMP_Dropdown.DropdownEvent();

        // Any navigation a cloned dropdown kept is switched off.
        var nav = dd.navigation;
        nav.mode = Navigation.Mode.None;
        dd.navigation = nav;

        // Options copied from the settings control are cleared, so the first SetOptions call fills
        // the list from nothing.
        dd.ClearOptions();
        return dd;
    }

    // The settings window's prefab, from the in-game menu or else the start screen; the first
    // single-choice dropdown with a toggle in its template is the one to copy.
    static TMP_Dropdown FindVanilla()
    {
        var source = Menu.instance != null ? Menu.instance.m_settingsPrefab : null;
        if (source == null && FejdStartup.instance != null)
            source = FejdStartup.instance.m_settingsPrefab;
        if (source == null) return null;

        // Passing true includes inactive objects, so dropdowns on hidden tabs still count; the
        // search runs in hierarchy order, so the first match wins.
        foreach (var dd in source.GetComponentsInChildren<TMP_Dropdown>(true))
        {
            // Multi-select dropdowns are skipped, as are ones lacking a template or caption,
            // because the clone relies on both; a template without a Toggle could not produce
            // selectable items.
            if (dd == null || dd.MultiSelect) continue;
            if (dd.template == null || dd.captionText == null) continue;
            if (dd.template.GetComponentInChildren<Toggle>(true) == null) continue;
            return dd;
        }
        return null;
    }

    /// <summary>
    /// Entries are compared to an assembly's simple name, case-insensitively; any MonoBehaviour
    /// from another assembly, the game's own scripts included, is stripped from the clone.
    /// </summary>
    static readonly HashSet<string> KeepAssemblies = new(StringComparer.OrdinalIgnoreCase)
    {
        "UnityEngine.UI", "Unity.TextMeshPro", "gui_framework"
    };

    static TMP_Dropdown CloneVanilla(string name, Transform parent, TMP_Text like)
    {
        GameObject clone = null;
        try
        {
            var source = FindVanilla();
            if (source == null)
            {
                // The info line here and the warning below each print at most once for the life of
                // the static class, however many dropdowns are requested.
                if (!_noSourceLogged)
                    Plugin.Log.LogInfo("[titles] no dropdown found in the settings window; the Titles page builds its own.");
                _noSourceLogged = true;
                return null;
            }

            // The copy is instantiated straight under the target parent, then activated because
            // the source inside the prefab may be inactive.
            clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            clone.name = name;
            clone.SetActive(true);

            // The original's listeners would rebuild the game's menu when a cloned control is
            // touched: the page below wires its own.
            var behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
            // The array is a snapshot taken before any removal, so DestroyImmediate inside the
            // loop does not disturb the iteration; entries reading as null are skipped.
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                var b = behaviours[i];
                if (b == null) continue;
                var assembly = b.GetType().Assembly.GetName().Name;
                // TMP_Dropdown, Toggle, ScrollRect, Image and the TextMeshPro components survive
                // this filter because their assemblies are on the keep list.
                if (!KeepAssemblies.Contains(assembly))
                    UnityEngine.Object.DestroyImmediate(b);
            }

            // Whatever laid the original out is not part of this page's layout.
            foreach (ILayoutController layout in clone.GetComponents<ILayoutController>())
                if (layout is Behaviour b) UnityEngine.Object.DestroyImmediate(b);
            // LayoutElement is not an ILayoutController, so it needs its own pass; both passes
            // look only at the root, leaving the layout inside the template and caption as the
            // game built it.
            foreach (LayoutElement le in clone.GetComponents<LayoutElement>())
                UnityEngine.Object.DestroyImmediate(le);

            // Every toggle, the template item included, gets an empty event so no copied listener
            // fires when a list entry is picked; TMP_Dropdown adds its own listener to each item
            // it creates.
            foreach (var t in clone.GetComponentsInChildren<Toggle>(true))
                t.onValueChanged = new Toggle.ToggleEvent();

            var dd = clone.GetComponent<TMP_Dropdown>();
            // Throwing here routes to the catch, which destroys the half-made clone and lets
            // NewDropdown build its own.
            if (dd == null || dd.template == null)
                throw new InvalidOperationException("the clone lost its dropdown or its template");

            // Both the caption and the item label are fitted, so long titles stay on one line in
            // the closed box and in the open list; like supplies a font only where the clone's
            // text has none.
            Fit(dd.captionText, like);
            Fit(dd.itemText, like);
            return dd;
        }
        catch (Exception e)
        {
            if (!_cloneFailedLogged)
                Plugin.Log.LogWarning("[titles] could not clone the game's dropdown, building one instead: " + e.Message);
            _cloneFailedLogged = true;
            // The partly stripped clone is destroyed so no broken copy is left under the parent.
            if (clone != null) UnityEngine.Object.DestroyImmediate(clone);
            return null;
        }
    }

    /// <summary>
    /// Static flags: once set, they stay set for every later dropdown request.
    /// </summary>
    static bool _cloneFailedLogged, _noSourceLogged;

    // Let the label take rich text on one line cut short with an ellipsis, and give it a font
    // if it has none.
    static void Fit(TMP_Text t, TMP_Text like)
    {
        // A dropdown may have no itemText, so a null label is simply ignored.
        if (t == null) return;
        t.richText = true;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        if (t.font == null && like != null)
            t.font = like.font;
    }

    // The bare form of the widget, used only where the game's template is not there: the parts
    // a TMP_Dropdown.Start() insists on are built by hand so the dropdown still works.
    static TMP_Dropdown Build(string name, Transform parent, TMP_Text like, Sprite face, Sprite listBack)
    {
        var root = NewRect(name, parent);
        var image = root.gameObject.AddComponent<Image>();
        image.sprite = face;
        image.type = face != null && face.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        // With a face sprite the image shows untinted; without one the root is a dark, mostly
        // opaque box.
        image.color = face != null ? Color.white : new Color(0.1f, 0.1f, 0.1f, 0.85f);

        var dd = root.gameObject.AddComponent<TMP_Dropdown>();
        // targetGraphic is the image the dropdown tints for its hover and press states.
        dd.targetGraphic = image;

        var caption = NewText("Label", root, like, 18f, TextAlignmentOptions.Left, new Color(1f, 0.63f, 0.24f));
        Stretch(caption.rectTransform);
        // Offsets leave 12 on the left and 34 on the right; the right gap clears the 20-wide arrow
        // placed 8 in from the edge (8 + 20 = 28, plus 6 spare).
        caption.rectTransform.offsetMin = new Vector2(12f, 2f);
        caption.rectTransform.offsetMax = new Vector2(-34f, -2f);
        Fit(caption, like);

        var arrow = NewText("Arrow", root, like, 16f, TextAlignmentOptions.Center, new Color(1f, 0.63f, 0.24f));
        var ar = arrow.rectTransform;
        // The arrow is anchored to the middle of the right edge, so it stays there whatever width
        // the dropdown is given.
        ar.anchorMin = ar.anchorMax = new Vector2(1f, 0.5f);
        ar.pivot = new Vector2(1f, 0.5f);
        ar.anchoredPosition = new Vector2(-8f, 0f);
        ar.sizeDelta = new Vector2(20f, 20f);
        arrow.text = "▼";

        // The template hangs from the root's bottom edge: anchors span the bottom, the pivot sits
        // at its top, it starts 2 below, takes full width and is 240 tall; the dropdown shows a
        // copy of it as the open list.
        var template = NewRect("Template", root);
        template.anchorMin = new Vector2(0f, 0f);
        template.anchorMax = new Vector2(1f, 0f);
        template.pivot = new Vector2(0.5f, 1f);
        template.anchoredPosition = new Vector2(0f, -2f);
        template.sizeDelta = new Vector2(0f, 240f);

        var box = template.gameObject.AddComponent<Image>();
        box.sprite = listBack;
        box.type = listBack != null && listBack.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        box.color = new Color(0.05f, 0.05f, 0.05f, 0.96f);

        // Scrolling is vertical only and clamped, so the list cannot be dragged past its first or
        // last row.
        var scroll = template.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 30f;

        var viewport = NewRect("Viewport", template);
        // An inset of 3 keeps rows inside the box's border, and RectMask2D clips rows scrolled
        // outside the viewport.
        Stretch(viewport, 3f);
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = NewRect("Content", viewport);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        // Content starts one 32-high row tall at the top; TMP_Dropdown resizes it to fit the items
        // when the list opens.
        content.sizeDelta = new Vector2(0f, 32f);
        scroll.viewport = viewport;
        scroll.content = content;

        // The single item is centred vertically in the content; TMP_Dropdown clones it once per
        // option and lays the copies out.
        var item = NewRect("Item", content);
        item.anchorMin = new Vector2(0f, 0.5f);
        item.anchorMax = new Vector2(1f, 0.5f);
        item.pivot = new Vector2(0.5f, 0.5f);
        item.sizeDelta = new Vector2(0f, 32f);
        var toggle = item.gameObject.AddComponent<Toggle>();

        var background = NewImage("Item Background", item, null, new Color(1f, 1f, 1f, 1f));
        Stretch(background.rectTransform);
        // Raycasts are re-enabled only here, so clicks on a list row reach its toggle.
        background.raycastTarget = true;
        toggle.targetGraphic = background;
        var colors = toggle.colors;
        // The row stays transparent when idle and takes orange tints of rising strength for
        // selected, hovered and pressed.
        colors.normalColor = new Color(0f, 0f, 0f, 0f);
        colors.highlightedColor = new Color(1f, 0.64f, 0f, 0.35f);
        colors.pressedColor = new Color(1f, 0.64f, 0f, 0.5f);
        colors.selectedColor = new Color(1f, 0.64f, 0f, 0.25f);
        toggle.colors = colors;

        var tick = NewImage("Item Checkmark", item, null, new Color(1f, 0.64f, 0f, 1f));
        var tr = tick.rectTransform;
        tr.anchorMin = new Vector2(0f, 0f);
        tr.anchorMax = new Vector2(0f, 1f);
        tr.pivot = new Vector2(0f, 0.5f);
        tr.anchoredPosition = Vector2.zero;
        // The checkmark is a 4-wide bar at the item's left edge, 3 short of the top and bottom (a
        // sizeDelta of -6 on a stretched height).
        tr.sizeDelta = new Vector2(4f, -6f);
        toggle.graphic = tick;

        var itemLabel = NewText("Item Label", item, like, 18f, TextAlignmentOptions.Left, Color.white);
        Stretch(itemLabel.rectTransform);
        // The 12 left offset keeps the label text clear of the checkmark bar.
        itemLabel.rectTransform.offsetMin = new Vector2(12f, 1f);
        itemLabel.rectTransform.offsetMax = new Vector2(-8f, -1f);
        Fit(itemLabel, like);

        // These three references are what TMP_Dropdown uses to build its list and show the chosen
        // option.
        dd.template = template;
        dd.captionText = caption;
        dd.itemText = itemLabel;
        // The template stays hidden; the dropdown displays copies of it, not the template itself.
        template.gameObject.SetActive(false);
        return dd;
    }

    // Options are rebuilt only when they change, and nothing happens while the list is open:
    // replacing the options under it would pull the highlight out from under the mouse.
    internal static void SetOptions(TMP_Dropdown dd, List<string> labels, int index, ref string shownSignature)
    {
        if (dd == null || dd.IsExpanded) return;

        // The labels joined with newlines form the signature: ["Knight", "Baron"] gives
        // "Knight\nBaron", and any change in text or order produces a different signature.
        var signature = string.Join("\n", labels);
        if (signature != shownSignature)
        {
            dd.ClearOptions();
            dd.AddOptions(labels);
            shownSignature = signature;
        }

        // The index is clamped into range: with 3 labels, 5 becomes 2 and -1 becomes 0; an empty
        // list clamps to 0.
        index = Mathf.Clamp(index, 0, Math.Max(0, labels.Count - 1));
        // SetValueWithoutNotify keeps this refresh from firing onValueChanged; RefreshShownValue
        // redraws the caption even when the value is unchanged but the labels were replaced.
        if (dd.value != index)
            dd.SetValueWithoutNotify(index);
        dd.RefreshShownValue();
    }
}

// The host's UI commands: `type PATH TEXT` (a user typing into an input field - focusing it selects all, so the
// text replaces what was there; `key enter` then submits -, choosing a dropdown option by its text or index, or
// setting a slider) and the UI details `show [PATH]` prints for each active object (texts, inputs, dropdowns,
// toggles, sliders, buttons, images, faded/locked canvas groups).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class UiCommands
{
    [ModuleInitializer]
    internal static void Install()
    {
        HostCommands.Register("type", args =>
        {
            if (args.Length < 1) throw new System.ArgumentException("usage: type PATH TEXT");
            System.Console.Out.WriteLine(Type(args[0], string.Join(" ", args.Skip(1))));
        });
        HostCommands.Describers.Add(Describe);
    }

    /// <summary>Types TEXT into the field at PATH as a user does; returns what was done, or why not.</summary>
    public static string Type(string path, string text)
    {
        var go = Engine.Find(path);
        if (go == null) return $"no object at {path}";
        if (!go.activeInHierarchy) return $"{path} is not active";
        text ??= "";

        var tmpField = go.GetComponentInChildren<TMP_InputField>();
        if (tmpField != null)
        {
            if (!tmpField.IsInteractable()) return $"{path}: the input field is not interactable";
            tmpField.TypeText(text);
            return $"{path}: \"{tmpField.text}\"";
        }
        var field = go.GetComponentInChildren<InputField>();
        if (field != null)
        {
            if (!field.IsInteractable()) return $"{path}: the input field is not interactable";
            field.TypeText(text);
            return $"{path}: \"{field.text}\"";
        }
        var dropdown = go.GetComponentInChildren<TMP_Dropdown>();
        if (dropdown != null)
        {
            if (!dropdown.IsInteractable()) return $"{path}: the dropdown is not interactable";
            int index = dropdown.options.FindIndex(o => o.text == text);
            if (index < 0 && !(int.TryParse(text, out index) && index >= 0 && index < dropdown.options.Count))
                return $"{path}: no option \"{text}\" (options: {string.Join(" | ", dropdown.options.Select(o => o.text))})";
            dropdown.value = index;
            return $"{path}: option {dropdown.value} \"{dropdown.options[dropdown.value].text}\"";
        }
        var slider = go.GetComponentInChildren<Slider>();
        if (slider != null)
        {
            if (!slider.IsInteractable()) return $"{path}: the slider is not interactable";
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return $"{path}: \"{text}\" is not a number";
            slider.value = v;
            return $"{path}: {slider.value.ToString(CultureInfo.InvariantCulture)}";
        }
        return $"{path} has no input field, dropdown or slider";
    }

    /// <summary>The UI state of one active object's enabled components, e.g. `text "Hi" | button`; empty when none.</summary>
    public static string Describe(GameObject go)
    {
        var parts = new List<string>();
        foreach (var c in go.GetComponents<Component>())
        {
            if (c is Behaviour b && !b.isActiveAndEnabled) continue;
            switch (c)
            {
                case TMP_InputField f: parts.Add($"input \"{f.DisplayedText}\"" + (f.isFocused ? " focused" : "") + Disabled(f)); break;
                case InputField f: parts.Add($"input \"{f.text}\"" + (f.isFocused ? " focused" : "") + Disabled(f)); break;
                case TMP_Dropdown d:
                    parts.Add($"dropdown {d.value}" + (d.value >= 0 && d.value < d.options.Count ? $" \"{d.options[d.value].text}\"" : "")
                              + $" [{string.Join(" | ", d.options.Select(o => o.text))}]" + Disabled(d));
                    break;
                case Toggle t: parts.Add("toggle " + (t.isOn ? "on" : "off") + Disabled(t)); break;
                case Slider s: parts.Add($"slider {s.value.ToString(CultureInfo.InvariantCulture)}" + Disabled(s)); break;
                case Button btn: parts.Add("button" + Disabled(btn)); break;
                case TMP_Text t: parts.Add($"text \"{t.text}\""); break;
                case Text t: parts.Add($"text \"{t.text}\""); break;
                case Image i when i.sprite != null: parts.Add($"image {Name(i.sprite)}"); break;
                case RawImage r when r.texture != null: parts.Add($"rawimage {Name(r.texture)} {r.texture.width}x{r.texture.height}"); break;
                case CanvasGroup g when g.alpha < 1f || !g.interactable || !g.blocksRaycasts:
                    parts.Add($"group alpha={g.alpha.ToString("0.##", CultureInfo.InvariantCulture)}"
                              + (g.interactable ? "" : " not-interactable") + (g.blocksRaycasts ? "" : " no-raycasts"));
                    break;
            }
        }
        return string.Join(" | ", parts);
    }

    private static string Name(Object o) => string.IsNullOrEmpty(o.name) ? o.GetType().Name : o.name;

    private static string Disabled(Selectable s) => s.IsInteractable() ? "" : " (disabled)";
}

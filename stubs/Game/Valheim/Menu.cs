// Stand-in for the game's pause menu and popups. The menu is built from engine UI objects: a root
// holding the menu dialog (an entries list with a vertical layout, one row per entry, Settings
// among them), a quit dialog with a title, and a settings prefab holding checkbox toggles.
// Escape opens and closes it; a single-player game pauses while it is open.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIGroupHandler : MonoBehaviour
{
    private static readonly List<UIGroupHandler> groups = new List<UIGroupHandler>();
    public int m_groupPriority;
    public GameObject m_defaultElement;

    /// <summary>Active while shown and no shown group has a higher priority.</summary>
    public bool IsActive => isActiveAndEnabled && !groups.Any(g => g && g != this && g.isActiveAndEnabled && g.m_groupPriority > m_groupPriority);

    private void Awake() => groups.Add(this);
    private void OnDestroy() => groups.Remove(this);
}

public class ButtonSfx : MonoBehaviour { }
public class ButtonTextColor : MonoBehaviour { }

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root, m_menuDialog, m_quitDialog;
    public RectTransform menuEntriesParent;
    public Button m_settingsButton;
    public GameObject m_settingsPrefab;
    private GameObject settingsWindow;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // An open popup or text input keeps Escape for itself.
        if (!ZInput.GetKeyDown(KeyCode.Escape) || UnifiedPopup.IsVisible() || TextInput.IsVisible()) return;
        if (!m_root.gameObject.activeSelf) Show();
        else if (m_quitDialog.gameObject.activeSelf) { m_quitDialog.gameObject.SetActive(false); m_menuDialog.gameObject.SetActive(true); }
        else if (settingsWindow) { Destroy(settingsWindow); settingsWindow = null; m_menuDialog.gameObject.SetActive(true); }
        else Hide();
    }

    private void Show()
    {
        m_root.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(true);
        m_quitDialog.gameObject.SetActive(false);
        Game.paused = ZNet.instance && ZNet.instance.IsServer() && !ZNet.IsOpenServer();
        UpdateNavigation();
        menuEntriesParent.GetComponentInChildren<Button>().Select();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root.gameObject.SetActive(false);
        Game.paused = false;
    }

    /// <summary>Links the shown entry buttons top to bottom, wrapping at the ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNavigation()
    {
        Button[] buttons = menuEntriesParent.GetComponentsInChildren<Button>();
        for (int i = 0; i < buttons.Length; i++)
        {
            Navigation navigation = buttons[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = buttons[(i + buttons.Length - 1) % buttons.Length];
            navigation.selectOnDown = buttons[(i + 1) % buttons.Length];
            buttons[i].navigation = navigation;
        }
    }

    private void OpenSettings()
    {
        m_menuDialog.gameObject.SetActive(false);
        settingsWindow = Instantiate(m_settingsPrefab, m_root, false);
        settingsWindow.SetActive(true);
    }

    private void Quit()
    {
        m_menuDialog.gameObject.SetActive(false);
        m_quitDialog.gameObject.SetActive(true);
    }

    internal static GameObject Text(Transform parent, string name, string text, float size)
    {
        var item = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        item.transform.SetParent(parent, false);
        var label = item.GetComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        return item;
    }

    internal static Button MakeButton(Transform parent, string name, string label, Action click)
    {
        var item = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(ButtonSfx), typeof(ButtonTextColor));
        item.transform.SetParent(parent, false);
        ((RectTransform)item.transform).sizeDelta = new Vector2(300, 50);
        Text(item.transform, "Text", label, 24);
        var button = item.GetComponent<Button>();
        button.targetGraphic = item.GetComponent<Image>();
        button.onClick.AddListener(() => click());
        return button;
    }

    private static void Stretch(Transform item)
    {
        var rect = (RectTransform)item;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
    }

    /// <summary>Builds the menu under a canvas, closed.</summary>
    internal static Menu Create(Transform canvas, Action quitGame)
    {
        var holder = new GameObject("Menu", typeof(RectTransform));
        holder.transform.SetParent(canvas, false);
        Stretch(holder.transform);
        var menu = holder.AddComponent<Menu>();
        var root = new GameObject("MenuRoot", typeof(RectTransform), typeof(UIGroupHandler));
        root.transform.SetParent(holder.transform, false);
        Stretch(root.transform);
        root.SetActive(false);
        menu.m_root = root.transform;
        var dialog = new GameObject("MenuDialog", typeof(RectTransform));
        dialog.transform.SetParent(root.transform, false);
        menu.m_menuDialog = dialog.transform;
        var entries = new GameObject("MenuEntries", typeof(RectTransform), typeof(VerticalLayoutGroup));
        entries.transform.SetParent(dialog.transform, false);
        entries.GetComponent<VerticalLayoutGroup>().spacing = 8;
        menu.menuEntriesParent = (RectTransform)entries.transform;
        foreach (var (label, click) in new (string, Action)[] { ("Continue", menu.Hide), ("Settings", menu.OpenSettings), ("Exit", menu.Quit) })
        {
            var row = new GameObject(label + "Row", typeof(RectTransform));
            row.transform.SetParent(entries.transform, false);
            ((RectTransform)row.transform).sizeDelta = new Vector2(300, 50);
            Button button = MakeButton(row.transform, label, label, click);
            if (label == "Settings") menu.m_settingsButton = button;
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(menu.menuEntriesParent);
        var quit = new GameObject("QuitDialog", typeof(RectTransform));
        quit.transform.SetParent(root.transform, false);
        Text(quit.transform, "Title", "Quit the game?", 30);
        MakeButton(quit.transform, "Yes", "Yes", quitGame);
        MakeButton(quit.transform, "No", "No", () => { quit.SetActive(false); dialog.SetActive(true); });
        quit.SetActive(false);
        menu.m_quitDialog = quit.transform;
        var settings = new GameObject("Settings", typeof(RectTransform));
        settings.SetActive(false);
        foreach (string label in new[] { "Invert mouse", "Show tutorials" })
        {
            var row = new GameObject(label, typeof(RectTransform), typeof(Toggle));
            row.transform.SetParent(settings.transform, false);
            var box = new GameObject("Background", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(row.transform, false);
            ((RectTransform)box.transform).sizeDelta = new Vector2(28, 28);
            var check = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            check.transform.SetParent(box.transform, false);
            ((RectTransform)check.transform).sizeDelta = new Vector2(20, 20);
            Text(row.transform, "Label", label, 20);
            var toggle = row.GetComponent<Toggle>();
            toggle.targetGraphic = box.GetComponent<Image>();
            toggle.graphic = check.GetComponent<Image>();
        }
        menu.m_settingsPrefab = settings;
        return menu;
    }
}

public abstract class PopupBase
{
    internal string header, text;
    internal abstract IEnumerable<(string Label, Action Click)> Buttons { get; }
}

public delegate void PopupButtonCallback();

public sealed class YesNoPopup : PopupBase
{
    private readonly PopupButtonCallback yes, no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeText = true, bool blockInput = true)
    {
        this.header = header;
        this.text = text;
        yes = yesCallback;
        no = noCallback;
    }

    internal override IEnumerable<(string Label, Action Click)> Buttons => new (string, Action)[] { ("Yes", () => yes()), ("No", () => no()) };
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<PopupBase> popups = new Stack<PopupBase>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => instance;
    public static bool IsVisible() => instance && instance.popups.Count > 0;
    public static void Push(PopupBase popup) => instance.popups.Push(popup);
    public static void Pop() => instance.popups.Pop();
    internal static PopupBase Current => IsVisible() ? instance.popups.Peek() : null;
}

public class TextInput : MonoBehaviour
{
    private static TextInput instance;
    public GameObject m_panel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeInHierarchy;
}

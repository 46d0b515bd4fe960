// Stand-in for the engine's UI system: graphics, selectables (buttons, toggles and their
// navigation links), layout components, the event system's selection, and a layout rebuild that
// stacks a vertical group's rows.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() => current = this;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public float alphaHitTestMinimumThreshold;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Navigation navigation;
        public Graphic targetGraphic;

        /// <summary>Interactable unless a canvas group above it (up to one that ignores its parents) forbids it.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform item = transform; item is not null; item = item.parent)
            {
                var group = item.GetComponent<CanvasGroup>();
                if (group && group.enabled && !group.interactable) return false;
                if (group && group.ignoreParentGroups) break;
            }
            return true;
        }

        public void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>What a click does; only an active, enabled, interactable control reacts.</summary>
        internal virtual void Press() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        internal override void Press()
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public sealed class ToggleGroup : UIBehaviour { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;
        public ToggleGroup group;
        private bool on;

        public bool isOn
        {
            get => on;
            set
            {
                // The group is not consulted, so turning this toggle on leaves others in the same
                // group on, unlike the engine, where the ToggleGroup switches them off.
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => on = value;

        internal override void Press()
        {
            if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public float spacing;
    }

    public sealed class VerticalLayoutGroup : LayoutGroup { }

    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
    }

    public sealed class ContentSizeFitter : UIBehaviour { }
    public sealed class GraphicRaycaster : UIBehaviour { }
    public sealed class Mask : UIBehaviour { }
    public sealed class RectMask2D : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>Places the active rows of a vertical group one under another from the top.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // Only a VerticalLayoutGroup on the root itself is laid out, using spacing but no
            // padding, alignment or child sizing, and nested groups are not rebuilt; the engine
            // rebuilds every layout component under the root.
            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            if (!group || !group.enabled) return;
            float top = 0;
            foreach (RectTransform row in Enumerable.Range(0, layoutRoot.childCount).Select(layoutRoot.GetChild).OfType<RectTransform>())
            {
                var element = row.GetComponent<LayoutElement>();
                if (!row.gameObject.activeSelf || element && element.ignoreLayout) continue;
                row.anchorMin = row.anchorMax = new Vector2(.5f, 1);
                row.anchoredPosition = new Vector2(0, -top - (1 - row.pivot.y) * row.sizeDelta.y);
                top += row.sizeDelta.y + group.spacing;
            }
        }
    }
}

/*
 * Scales the target panel down so it fits inside its parent with a margin, never enlarging it.
 */
namespace ValheimLogExporter;

internal sealed class ExportPanelFit : UnityEngine.MonoBehaviour
{
	internal UnityEngine.RectTransform Target;

	private void LateUpdate()
	{
		UnityEngine.RectTransform parent = Target ? Target.transform.parent as UnityEngine.RectTransform : null;
		if (parent)
		{
			// The margin is 16 px per side and the scale is clamped between 0.25 and 1. For
			// example, a parent of 800×600 and a target of 1000×400 give min(0.768, 1.42), so the
			// scale is 0.768.
			float scale = UnityEngine.Mathf.Min(1f, UnityEngine.Mathf.Min((parent.rect.width - 32f) / Target.rect.width, (parent.rect.height - 32f) / Target.rect.height));
			Target.transform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.25f, scale);
		}
	}
}

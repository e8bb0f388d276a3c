/*
 * Adds an extension that re-expresses one RectTransform's position as an anchored position in
 * another RectTransform, going through screen coordinates.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI.Extensions { 


	public static class RectTransformExtension
	{
		/// <summary>
		/// Converts a point in one RectTransform to another by Screen Space
		/// </summary>

		public static Vector2 switchToRectTransform(this RectTransform from, RectTransform to)
		{
			Vector2 localPoint;
			Vector2 fromPivotDerivedOffset = new Vector2(from.rect.width * from.pivot.x + from.rect.xMin, from.rect.height * from.pivot.y + from.rect.yMin);
			// The null camera maps world position directly to screen pixels, as on a Screen Space
			// Overlay canvas.
			Vector2 screenP = RectTransformUtility.WorldToScreenPoint(null, from.position);
			screenP += fromPivotDerivedOffset;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(to, screenP, null, out localPoint);

			Vector2 pivotDerivedOffset = new Vector2(to.rect.width * to.pivot.x + to.rect.xMin, to.rect.height * to.pivot.y + to.rect.yMin);
			return to.anchoredPosition + localPoint-pivotDerivedOffset;
		}
	}
}

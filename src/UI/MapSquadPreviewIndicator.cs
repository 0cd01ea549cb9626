/*
 * Draws a pooled arrow between two transforms, with an optional order badge and time label.
 * Configure stores the endpoints and the values, and Update recomputes the arrow's midpoint,
 * rotation and length every frame, so the arrow tracks moving endpoints.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class MapSquadPreviewIndicator : GameMonoBehaviour, IPooledObject
	{
		[SerializeField]
		private RectTransform cachedRectTransform;

		[SerializeField]
		private GameObject orderRoot;

		[SerializeField]
		private TextMeshProUGUI orderText;

		[SerializeField]
		private GameObject timeCostRoot;

		[SerializeField]
		private TextMeshProUGUI timeCostText;

		[SerializeField]
		private Vector3 timeCostOffset;

		[SerializeField]
		private RectTransform arrowRectTransform;

		private Transform timeCostTransform;

		public int Order { get; private set; }

		public int TimeCost { get; private set; }

		public Transform From { get; private set; }

		public Transform To { get; private set; }

		private void Awake()
		{
			timeCostTransform = timeCostRoot.GetComponent<Transform>();
		}

		/// <summary>
		/// A negative order hides the badge, and the time label shows only above zero, so both 0
		/// and -1 hide it. The texts are set either way.
		/// </summary>
		public void Configure(Transform from, Transform to, int order, int timeCost)
		{
			From = from;
			To = to;
			Order = order;
			TimeCost = timeCost;
			orderText.text = Tools.GetPooledStringFromInt(order);
			orderRoot.SetActive(order >= 0);
			timeCostText.text = Tools.GetPooledStringFromInt(timeCost);
			timeCostRoot.SetActive(timeCost > 0);
		}

		public void SetVisible(bool visible)
		{
			base.gameObject.SetActive(visible);
		}

		private void Update()
		{
			// Nothing is laid out until Configure has supplied both endpoints.
			if (To != null && From != null && arrowRectTransform != null && cachedRectTransform != null) {
				Vector3 position = To.position;
				Vector3 position2 = From.position;
				arrowRectTransform.position = (position + position2) * 0.5f;
				// Rotates by the signed angle from +x to the from-to vector and keeps the existing
				// x and y rotation.
				arrowRectTransform.eulerAngles = new Vector3(arrowRectTransform.eulerAngles.x, arrowRectTransform.eulerAngles.y, Vector2.SignedAngle(Vector2.right, position - position2));
				// Length is measured in the parent's local space so sizeDelta matches it;
				// endpoints 200 units apart there give a width of 200.
				Vector3 vector = arrowRectTransform.parent.InverseTransformPoint(position);
				Vector3 vector2 = arrowRectTransform.parent.InverseTransformPoint(position2);
				arrowRectTransform.sizeDelta = new Vector2((vector - vector2).magnitude, arrowRectTransform.sizeDelta.y);
				// The root sits at the start point; the time label sits at the end point, shifted
				// by timeCostOffset in local space.
				cachedRectTransform.position = position2;
				if (timeCostTransform != null) {
					timeCostTransform.position = position;
					timeCostTransform.localPosition += timeCostOffset;
				}
			}
		}
	}
}

/*
 * Shows floating resource-change and message texts that bounce up from a world point, hold, fade
 * and are then released. ShowResourceAmount and ShowText insert new entries at the front of
 * displayedTexts, but ShowResourceAmount first tries to merge into a matching entry still early in
 * its life. Update advances every entry on unscaled time, so texts animate even when game time is
 * slowed. An entry's list index is the extra height it drifts towards, so older texts are pushed
 * above newer ones.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;

namespace Assets
{
	public class ResourceTextStack : MonoBehaviour {

		private class ResourceTextContainer {
			public FreeResourceType type;
			public int amount;
			public ResourceText text;
			public Vector3 start;
			public float animTime;
			public float animOffset;
			public float holdTime; // For each element, how long to hold for before fading
		}

		public float BounceDuration = 1.5f;
		public float HoldDurationDefault = 1;
		public float FadeDuration = 1;
		public float TotalClimb = 2;
		public float StartHeight = 1;
		public float ShiftUpSpeedMultiplier = 2;

		List<ResourceTextContainer> displayedTexts = new List<ResourceTextContainer>(4);

		public int GetShowingTexts() {
			return displayedTexts.Count;
		}

		void Update()
		{
			for (int i = 0; i < displayedTexts.Count; i++) {
				var rtc = displayedTexts[i];
				// Height comes from a bounce ease over BounceDuration, clamped so it rests at its
				// peak once the bounce ends; e.g. an entry at index 2 whose offset has reached 2
				// climbs TotalClimb + 1 above StartHeight.
				float offset = 
					Util.EaseOutBounce(
						Mathf.Clamp(rtc.animTime, 0, BounceDuration),
						0,
						TotalClimb + rtc.animOffset / 2, 
						BounceDuration) + StartHeight;

				rtc.text.transform.position = rtc.start.xz() + new Vector3(0, rtc.start.y + offset, 0);
				rtc.animTime += Time.unscaledDeltaTime;
				rtc.animOffset = Mathf.MoveTowards(rtc.animOffset, i, Time.unscaledDeltaTime * ShiftUpSpeedMultiplier);
				if (rtc.animTime >= BounceDuration + rtc.holdTime) {
					rtc.text.SetAlpha(1f - Mathf.Clamp01((rtc.animTime - BounceDuration - rtc.holdTime) / FadeDuration));
				}

				if (rtc.animTime >= BounceDuration + rtc.holdTime + FadeDuration) {
					rtc.text.Release();
					// Decrementing i after RemoveAt keeps the entry that shifts into this slot
					// from being skipped.
					displayedTexts.RemoveAt(i--);
				}
			}
		}

		public void ShowResourceAmount(FreeResourceType type, int amount, Vector3 start, float holdDuration = -1) {
			if (!GameUI.inst.gameObject.activeSelf) {
				return;
			}
			if (holdDuration == -1) {
				holdDuration = HoldDurationDefault;
			}
			for (int i = 0; i < displayedTexts.Count; i++) {
				// Merges only while the entry is in its bounce or the first half of its hold, so a
				// fading text is never rewritten; Mathf.Sign returns 1 for zero, so a zero amount
				// counts as positive.
				if (displayedTexts[i].type == type &&
				    Mathf.Sign(displayedTexts[i].amount) == Mathf.Sign(amount) &&
				    displayedTexts[i].animTime < BounceDuration + displayedTexts[i].holdTime * 0.5f) {
					displayedTexts[i].amount += amount;
					displayedTexts[i].text.SetText(GetText(type, displayedTexts[i].amount));
					return;
				}
			}

			displayedTexts.Insert(0, new ResourceTextContainer {
				text = GameUI.inst.ResourceText.Create(GetText(type, amount)),
				amount = amount,
				type = type,
				animTime = 0,
				animOffset = 0,
				start = start,
				holdTime = holdDuration
			});
		}

		public void ShowText(string text, Vector3 start, float holdDuration = -1) {
			if (!GameUI.inst.gameObject.activeSelf) {
				return;
			}
			if (holdDuration == -1) {
				holdDuration = HoldDurationDefault;
			}
			var rText = GameUI.inst.ResourceText.Create(text);
			rText.SetText(text);
			displayedTexts.Insert(0, new ResourceTextContainer {
				text = rText,
				amount = 0,
				type = FreeResourceType.None,
				animTime = 0,
				animOffset = 0,
				start = start,
				holdTime = holdDuration
			});
		}

		private string GetText(FreeResourceType type, int amount) {
			return (amount > 0 ? "+" : string.Empty) + amount + " " + Assets.Code.ResourceAmount.FriendlyName(type);
		}
	}
}

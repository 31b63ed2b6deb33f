/*
 * Drives a resizable, tie-able curtain piece whose width, height and tie state live on the
 * networked ZDO, with inspector defaults used until the view is valid. Update polls the stored
 * size every half second, and ApplySize moves the rod, finials and collider and resizes every
 * cloth child only when that size changes. TryResize and Interact claim ownership before writing
 * to the ZDO; only TryResize reapplies geometry at once.
 */
using UnityEngine;

namespace DalraLia
{
	/// <summary>
	/// The piece itself: a rail with finials at both ends, and cloth hanging from it.
	/// Width, height and tie state are stored on the ZDO.
	/// </summary>
	public sealed class CurtainControl : MonoBehaviour, Hoverable, Interactable
	{
		private const string TiedKey = "renreren_curtain_tied";
		private const string WidthKey = "renreren_curtain_w";
		private const string HeightKey = "renreren_curtain_h";

		public string DisplayName = "Curtains";
		public bool Tieable = true;
		public float DefaultWidth = 2f;
		public float DefaultHeight = 2.2f;

		/// <summary>Overrides the tie state: 1 = tied, 0 = down, -1 = follow the ZDO.</summary>
		public float ForceTie = -1f;

		private ZNetView _nview;
		private float _nextSizeCheck;
		/// <summary>
		/// Last size pushed to the children; -1 can never match a stored size, which is clamped to
		/// at least 0.5.
		/// </summary>
		private float _appliedW = -1f, _appliedH = -1f;

		private void Awake()
		{
			_nview = GetComponent<ZNetView>();
		}

		private bool Valid => _nview && _nview.IsValid() && _nview.GetZDO() != null;

		public bool Tied
		{
			get
			{
				// Any forced value above 0.5 counts as tied, so 0.3 means down; negative values
				// defer to the ZDO.
				if (ForceTie >= 0f) return ForceTie > 0.5f;
				return Valid && _nview.GetZDO().GetBool(TiedKey, false);
			}
		}

		public float Width => Valid ? _nview.GetZDO().GetFloat(WidthKey, DefaultWidth) : DefaultWidth;
		public float Height => Valid ? _nview.GetZDO().GetFloat(HeightKey, DefaultHeight) : DefaultHeight;

		private void Start() => ApplySize(force: true);

		private void Update()
		{
			if (Time.time < _nextSizeCheck) return;
			var perf = CurtainPerf.Begin();
			// Sizes written by other peers show up within about half a second.
			_nextSizeCheck = Time.time + 0.5f;
			ApplySize(force: false);
			CurtainPerf.End(perf);
		}

		/// <summary>Rail + cloth to the stored dimensions, only when they change.</summary>
		public void ApplySize(bool force)
		{
			var w = Width;
			var h = Height;
			// Approximately tolerates float noise, so identical stored sizes never rebuild the
			// geometry.
			if (!force && Mathf.Approximately(w, _appliedW) && Mathf.Approximately(h, _appliedH)) return;
			_appliedW = w;
			_appliedH = h;
			var rod = transform.Find("Rod");
			if (rod)
			{
				// Rod sits 0.07 above the cloth top and overhangs 0.15 per side: at 2 m wide it
				// scales to 2.3.
				rod.localPosition = new Vector3(0f, h + 0.07f, 0f);
				rod.localScale = new Vector3(w + 0.30f, 1f, 1f);
			}
			// The first Finial child goes to the left end and every later one to the right, at
			// ±(w/2 + 0.15), so ±1.15 at 2 m.
			var i = 0;
			foreach (Transform child in transform)
				if (child.name == "Finial")
					child.localPosition = new Vector3((i++ == 0 ? -1f : 1f) * (w * 0.5f + 0.15f), h + 0.07f, 0f);
			var c = GetComponent<BoxCollider>();
			if (c)
			{
				c.center = new Vector3(0f, h * 0.5f + 0.05f, 0f);
				// Box spans from the pivot to 0.10 above the cloth top, enclosing the rod at h +
				// 0.07.
				c.size = new Vector3(w, h + 0.10f, 0.25f);
			}
			foreach (var cloth in GetComponentsInChildren<CurtainCloth>(true))
				cloth.Resize(w, h);
		}

		public bool TryResize(float dw, float dh, out string message)
		{
			message = null;
			if (!Valid) return false;
			if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
			{
				message = "Curtains: this is inside someone else's ward";
				return false;
			}
			// Quarter-metre steps, from 0.5 m to 40 m.
			var w = Mathf.Clamp(Mathf.Round((Width + dw) * 4f) / 4f, 0.5f, 40f);
			// Example: 2.2 m plus 0.1 gives 2.3, times 4 rounds to 9, so 2.25 m.
			var h = Mathf.Clamp(Mathf.Round((Height + dh) * 4f) / 4f, 0.5f, 40f);
			// Ownership is claimed before the writes below.
			if (!_nview.IsOwner()) _nview.ClaimOwnership();
			var zdo = _nview.GetZDO();
			zdo.Set(WidthKey, w);
			zdo.Set(HeightKey, h);
			ApplySize(false);
			message = string.Format("{0}: {1:0.##} m wide × {2:0.##} m tall", DisplayName, w, h);
			return true;
		}

		public string GetHoverText()
		{
			var s = DisplayName;
			if (Tieable) s += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (Tied ? "Let down" : "Tie back");
			s += string.Format("\n[<color=yellow><b>[ ]</b></color>] width  [<color=yellow><b>Shift + [ ]</b></color>] height  ({0:0.##} × {1:0.##} m)", Width, Height);
			// Localize replaces tokens such as $KEY_Use when a localization instance exists.
			return Localization.instance != null ? Localization.instance.Localize(s) : s;
		}

		public string GetHoverName() => DisplayName;
		public float GetHoverOffset() => 0f;

		public bool Interact(Humanoid user, bool hold, bool alt)
		{
			if (hold || !Tieable || !Valid) return false;
			// Only the ZDO flag flips; hover text reads it back through Tied.
			var tied = !Tied;
			if (!_nview.IsOwner()) _nview.ClaimOwnership();
			_nview.GetZDO().Set(TiedKey, tied);
			return true;
		}

		public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
	}
}

using UnityEngine;

namespace DalraLia
{
	/// <summary>
	/// A clock shared by every peer: ZNet's world time when a world is loaded,
	/// otherwise Unity's time.
	/// </summary>
	internal static class CurtainTime
	{
		/// <summary>
		/// When set, this wins over both clocks and wraps the same way, so 100,012.5 reads as 12.5.
		/// </summary>
		public static double? Override { get; set; }

		/// <summary>Seconds on the shared clock, wrapped so they stay precise as a float.</summary>
		public static float Now => (float)((Override ?? (ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble)) % 100000d);
	}
}

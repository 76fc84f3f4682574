/*
 * Asset of three t/s coefficient pairs chosen by power band, along with unit groups, same-icon
 * groups and power-id tuples.
 */
using UnityEngine;

namespace ScriptableObjectDefinitions
{
	[CreateAssetMenu(fileName = "UnitPowerConfig", menuName = "DNO/Settings/Unit Power Config", order = 0)]
	public class UnitPowerConfig : ScriptableObject
	{
		public float t1Coefficient;

		public float s1Coefficient;

		public float t2Coefficient;

		public float s2Coefficient;

		public float t3Coefficient;

		public float s3Coefficient;

		public UnitGroup[] groups;

		public SameIconGroup[] sameIconGroups;

		public PowerIdTuple[] powerIdTuples;

		/// <summary>
		/// The bands are power below 34, power below 67, and the rest. So 33 gives the first pair,
		/// 34 and 66 give the second, and 67 gives the third; negative power falls in the first
		/// band.
		/// </summary>
		public (float t, float s) GetCoeffsByPower(int power)
		{
			if (power < 34)
			{
				return (t: t1Coefficient, s: s1Coefficient);
			}
			if (power < 67)
			{
				return (t: t2Coefficient, s: s2Coefficient);
			}
			return (t: t3Coefficient, s: s3Coefficient);
		}
	}
}

/*
 * Converts between decimation settings, decimation ratios and JESD204B line rates;
 * GetChipDecimationRatio chains the per-DDC ratio formula into the ratio-to-setting table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chip.AD9213.Helpers
{
	public static class ParameterCalculations
	{
		private static Dictionary<int, int> chipDecMapper;

		public static decimal ConvertParameterToChipDecRatio(int chipDecParameter)
		{
			// Settings 0–7 give 2^n (3 gives 8), and settings 9–14 give 3·2^(n-9) (11 gives 12);
			// any other value, including 8, gives 1.
			if (new[] {0, 1, 2, 3, 4, 5, 6, 7}.Contains(chipDecParameter))
				return (decimal) Math.Pow(2, chipDecParameter);
			if (new[] {9, 10, 11, 12, 13, 14}.Contains(chipDecParameter))
				return 3M * (decimal) Math.Pow(2, chipDecParameter - 9);
			return 1M;
		}

		public static decimal CalculateLineRate(int m, int lanes, int nprime, decimal fout)
		{
			// For example, m=2, nprime=16, fout=1 and lanes=4 give 10; lanes of 0 throws
			// DivideByZeroException.
			return m * nprime * 1.25M * fout / lanes;
		}

		public static int DdcDecimationRatio(int decParm, int c2rParm)
		{
			var coefficient = 0;
			var coefficientMultiplier = 1;
			// Setting 3 maps to exponent 0; settings 8 and 10–12 use a factor of 3. A c2r value of
			// 0 adds one to the exponent, so decParm 2 gives 8 (16 with c2r 0) and decParm 10
			// gives 192.
			if (new[] {0, 1, 2, 3, 4, 5, 6}.Contains(decParm))
				coefficient = decParm == 3 ? 0 : decParm + 1;
			else if (new[] {8, 10, 11, 12}.Contains(decParm))
			{
				coefficient = decParm - 4;
				coefficientMultiplier = 3;
			}

			var exponent = coefficient + (c2rParm == 0 ? 1 : 0);
			return (int) (coefficientMultiplier * Math.Pow(2, exponent));
		}

		public static int GetChipDecimationRatio(int numddcs, List<int[]> decAndC2rs)
		{
			if (numddcs == 0)
				return 0;
			// Uses the smallest per-DDC ratio. Each array needs at least two entries, and an empty
			// list with a nonzero numddcs makes First throw.
			return
				ConvertChipDecRatioToParameter((from x in decAndC2rs
					select DdcDecimationRatio(x[0], x[1])
					into ddcDecRatios
					orderby ddcDecRatios
					select ddcDecRatios).First());
		}

		public static int ConvertChipDecRatioToParameter(int chipDecRatio)
		{
			if (chipDecMapper == null)
				chipDecMapper = new Dictionary<int, int>
				{
					{2, 0},
					{4, 1},
					{8, 2},
					{16, 3},
					{32, 4},
					{64, 5},
					{128, 6},
					{15, 7},
					{3, 8},
					{6, 9},
					{12, 10},
					{24, 11},
					{48, 12},
					{20, 13},
					{30, 14},
					{40, 15}
				};
			// Ratios missing from the lazily built table, such as 192, return 1.
			if (!chipDecMapper.TryGetValue(chipDecRatio, out var result))
			{
				return 1;
			}

			return result;
		}
	}
}

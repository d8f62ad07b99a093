/*
 * Treats two doubles as equal when they differ by less than 1E-9.
 */
using System;

namespace DalriVio.RevitUtils;

internal static class RevitDBExtensions
{
    public static bool IsAlmostEqual(this double source, double value)
    {
        return Math.Abs(source - value) < 1E-9;
    }
}

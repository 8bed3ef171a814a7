/*
 * Stand-in for the game's BigNumber, written from this plugin's calls: a mantissa and a base-ten
 * exponent, kept with 1 <= |Mantissa| < 10 unless the value is zero, so that default(BigNumber) is
 * zero. Equality and ordering allow a relative error of one part in 10^12; addition drops a term
 * too small to change the larger one's mantissa.
 */
using System;
using System.Globalization;

public struct BigNumber
{
    public double Mantissa;
    public long Exponent;

    public BigNumber(double mantissa, long exponent) { this = Normalize(mantissa, exponent); }

    public static readonly BigNumber Zero = default(BigNumber);
    public static readonly BigNumber MaxValue = new BigNumber(9.999999999999999, 9999);

    public static BigNumber FromLong(long value) { return Normalize(value, 0); }

    private static BigNumber Normalize(double mantissa, long exponent)
    {
        if (mantissa == 0 || double.IsNaN(mantissa) || double.IsInfinity(mantissa)) return new BigNumber { Mantissa = mantissa, Exponent = mantissa == 0 ? 0 : exponent };
        int shift = (int)Math.Floor(Math.Log10(Math.Abs(mantissa)));
        mantissa = shift >= 0 ? mantissa / Math.Pow(10, shift) : mantissa * Math.Pow(10, -shift);
        if (Math.Abs(mantissa) >= 10) { mantissa /= 10; shift++; }
        else if (Math.Abs(mantissa) < 1) { mantissa *= 10; shift--; }
        return new BigNumber { Mantissa = mantissa, Exponent = exponent + shift };
    }

    public static BigNumber operator +(BigNumber a, BigNumber b)
    {
        if (a.Mantissa == 0) return b;
        if (b.Mantissa == 0) return a;
        if (a.Exponent < b.Exponent) { BigNumber t = a; a = b; b = t; }
        long gap = a.Exponent - b.Exponent;
        if (gap > 17) return a;
        return Normalize(a.Mantissa + b.Mantissa / Math.Pow(10, gap), a.Exponent);
    }
    public static BigNumber operator -(BigNumber a) { return new BigNumber { Mantissa = -a.Mantissa, Exponent = a.Exponent }; }
    public static BigNumber operator -(BigNumber a, BigNumber b) { return a + -b; }
    public static BigNumber operator *(BigNumber a, double factor) { return Normalize(a.Mantissa * factor, a.Exponent); }

    /// <summary>
    /// Null when either side is not a number, so that every ordering is false, as for double.
    /// </summary>
    private static int? Compare(BigNumber a, BigNumber b)
    {
        if (double.IsNaN(a.Mantissa) || double.IsNaN(b.Mantissa)) return null;
        BigNumber difference = a - b;
        if (difference.Mantissa == 0) return 0;
        long top = Math.Max(a.Mantissa == 0 ? long.MinValue : a.Exponent, b.Mantissa == 0 ? long.MinValue : b.Exponent);
        if (difference.Exponent < top - 12) return 0;
        return Math.Sign(difference.Mantissa);
    }
    public static bool operator ==(BigNumber a, BigNumber b) { return Compare(a, b) == 0; }
    public static bool operator !=(BigNumber a, BigNumber b) { return !(a == b); }
    public static bool operator <(BigNumber a, BigNumber b) { return Compare(a, b) < 0; }
    public static bool operator >(BigNumber a, BigNumber b) { return Compare(a, b) > 0; }
    public static bool operator <=(BigNumber a, BigNumber b) { return Compare(a, b) <= 0; }
    public static bool operator >=(BigNumber a, BigNumber b) { return Compare(a, b) >= 0; }
    public override bool Equals(object other) { return other is BigNumber b && this == b; }
    public override int GetHashCode() { return Exponent.GetHashCode(); }

    /// <summary>
    /// Plain digits, to two decimals, below 10^15; mantissa and exponent above it.
    /// </summary>
    public override string ToString()
    {
        if (Exponent < 15) return (Mantissa * Math.Pow(10, Exponent)).ToString("0.##", CultureInfo.InvariantCulture);
        return Mantissa.ToString("0.###", CultureInfo.InvariantCulture) + "e" + Exponent.ToString(CultureInfo.InvariantCulture);
    }
}

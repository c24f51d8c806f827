/*
 * Compares interpreted results of the numeric Samples methods with direct calls or fixed values,
 * across arithmetic, bitwise operations, comparisons and conversions, then checks that checked
 * overflow and integer division by zero raise the same exceptions.
 */
using System;
using Xunit;
using static Interpreted;

public class NumberTests
{
    [Fact]
    public void Arithmetic()
    {
        Assert.Equal(Samples.IntMath(-17, 5), Run("IntMath", -17, 5));
        Assert.Equal(Samples.LongMath(5000000000L, 3L), Run("LongMath", 5000000000L, 3L));
        Assert.Equal(Samples.DoubleMath(2.5, 0.5), Run("DoubleMath", 2.5, 0.5));
        Assert.Equal(Samples.UnsignedMath(2000000000u, 2u), Run("UnsignedMath", 2000000000u, 2u));
        Assert.Equal(Samples.CheckedMath(-7, 9), Run("CheckedMath", -7, 9));
        // The remainder keeps the dividend's sign: -7.5 is -3 times 2.0 plus -1.5.
        Assert.Equal(-1.5, Run("Remainder", -7.5, 2.0));
        Assert.Equal(1.5f, Run("FloatRemainder", 7.5f, 2f));
        // A float product stays a float, rounded at each step.
        Assert.Equal(Samples.FloatProduct(1.1f, 2.3f, 3.7f), Run("FloatProduct", 1.1f, 2.3f, 3.7f));
    }

    [Fact]
    public void BitwiseAndShifts()
    {
        Assert.Equal(Samples.IntBits(-8, 13), Run("IntBits", -8, 13));
        Assert.Equal(Samples.LongBits(-8L, 1L << 40), Run("LongBits", -8L, 1L << 40));
        Assert.Equal(-2.5, Run("Negative", 2.5));
    }

    [Fact]
    public void Comparisons()
    {
        // The pairs cover less, greater and equal, and -1 as ulong is the largest value, so the
        // unsigned tests disagree with the signed ones.
        foreach (long[] pair in new[] { new[] { -1L, 2L }, new[] { 2L, -1L }, new[] { 4L, 4L } })
        {
            Assert.Equal(Samples.Relations(pair[0], pair[1]), Run("Relations", pair[0], pair[1]));
        }
        Assert.Equal(Samples.Flags(-1, 2, 1.5, 2.5), Run("Flags", -1, 2, 1.5, 2.5));
        Assert.Equal(Samples.Flags(3, 3, 2.5, 1.5), Run("Flags", 3, 3, 2.5, 1.5));
        // A pair with a NaN in it is unordered: only the .un compares and branches hold.
        Assert.Equal(Samples.Unordered(double.NaN, 2.0), Run("Unordered", double.NaN, 2.0));
        Assert.Equal(Samples.Unordered(2.0, double.NaN), Run("Unordered", 2.0, double.NaN));
    }

    [Fact]
    public void Conversions()
    {
        Assert.Equal(Samples.Conversions(-200, 70000L, -3.75), Run("Conversions", -200, 70000L, -3.75));
        Assert.Equal(Samples.CheckedConversions(200, -100L, 1e9, 3000000u), Run("CheckedConversions", 200, -100L, 1e9, 3000000u));
        // Conversion to long truncates toward zero, so 12.5f gives 12.
        Assert.Equal(12L, Run("CheckedLong", 12.5f));
    }

    [Fact]
    public void OverflowDivisionAndOperandErrors()
    {
        // int.MaxValue + 1 overflows in checked code.
        Assert.Throws<OverflowException>(() => Run("CheckedMath", int.MaxValue, 1));
        // 0 * 2 - 2 drops below zero as uint.
        Assert.Throws<OverflowException>(() => Run("UnsignedMath", 0u, 2u));
        // 300 does not fit a checked byte cast.
        Assert.Throws<OverflowException>(() => Run("CheckedConversions", 300, 0L, 0.0, 0u));
        // (1 + 0) * (1 - 0) / 0 divides an int by zero.
        Assert.Throws<DivideByZeroException>(() => Run("IntMath", 1, 0));
        // -3e19 is below long.MinValue.
        Assert.Throws<OverflowException>(() => Run("CheckedLong", -3e19f));
    }
}

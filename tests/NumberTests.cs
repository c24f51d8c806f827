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
        foreach (long[] pair in new[] { new[] { -1L, 2L }, new[] { 2L, -1L }, new[] { 4L, 4L } })
        {
            Assert.Equal(Samples.Relations(pair[0], pair[1]), Run("Relations", pair[0], pair[1]));
        }
        Assert.Equal(Samples.Flags(-1, 2, 1.5, 2.5), Run("Flags", -1, 2, 1.5, 2.5));
        Assert.Equal(Samples.Flags(3, 3, 2.5, 1.5), Run("Flags", 3, 3, 2.5, 1.5));
    }

    [Fact]
    public void Conversions()
    {
        Assert.Equal(Samples.Conversions(-200, 70000L, -3.75), Run("Conversions", -200, 70000L, -3.75));
        Assert.Equal(Samples.CheckedConversions(200, -100L, 1e9, 3000000u), Run("CheckedConversions", 200, -100L, 1e9, 3000000u));
    }

    [Fact]
    public void OverflowDivisionAndOperandErrors()
    {
        Assert.Throws<OverflowException>(() => Run("CheckedMath", int.MaxValue, 1));
        Assert.Throws<OverflowException>(() => Run("UnsignedMath", 0u, 2u));
        Assert.Throws<OverflowException>(() => Run("CheckedConversions", 300, 0L, 0.0, 0u));
        Assert.Throws<DivideByZeroException>(() => Run("IntMath", 1, 0));
        // Remainder has no floating-point case: a pair of doubles has no result there.
        Assert.Throws<InvalidOperationException>(() => Run("Remainder", 7.5, 2.0));
    }
}

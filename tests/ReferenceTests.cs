using System;
using System.Reflection;
using Xunit;
using static Interpreted;

public class ReferenceTests
{
    [Fact]
    public void Arrays()
    {
        Assert.Equal(Samples.FillAndSum(7), Run("FillAndSum", 7));
        // readonly. before the ldelema of a T[] element whose method is called.
        MethodInfo text = typeof(Samples).GetMethod("Text").MakeGenericMethod(typeof(int));
        Assert.Equal("5", new Arithmetic(typeof(Samples).Module).Invoke(text, null, new object[] { new[] { 4, 5 }, 1 }));
    }

    [Fact]
    public void ArrayIndexPastTheEndThrows()
    {
        Assert.Throws<IndexOutOfRangeException>(() => Run("At", new int[3], 3));
    }

    [Fact]
    public void BoxingEnumsAndStructs()
    {
        Assert.Equal(Samples.Boxing(7, Color.Green), Run("Boxing", 7, Color.Green));
        Assert.Equal(Color.Blue, Run("Next", Color.Green));
        Assert.Equal("text", Run("AsText", "text"));
        Assert.Throws<InvalidCastException>(() => Run("AsText", 5));
    }

    [Fact]
    public void ReferencesAndPointers()
    {
        Assert.Equal(21, Run("SwapLocals", 1, 2));
        object[] arguments = { 3, 4 };
        Run("Swap", arguments);
        Assert.Equal(new object[] { 4, 3 }, arguments);

        // The interpreter does not pin the array of a fixed statement, so this one never moves.
        int[] values = GC.AllocateArray<int>(4, pinned: true);
        values[0] = 1;
        values[3] = 7;
        Assert.Equal(58, Run("SumFixed", values));
        Assert.Equal(50, values[1]);
        Point[] points = GC.AllocateArray<Point>(2, pinned: true);
        Assert.Equal(Samples.PointToStruct(new Point[2]), Run("PointToStruct", points));
        Assert.Equal(new Point(5, 0), points[0]);
        Assert.Equal((nint)(-9 + 5), Run("NativeMath", (nint)(-3), (nuint)11));
    }

    [Fact]
    public void Delegates()
    {
        Assert.Equal(13, Run("CallTwice", 6));
        // A virtual or interface method's delegate runs the instance's own implementation.
        Assert.Equal("woof416", Run("Speak", true));
        Assert.Equal("tweet216", Run("Speak", false));
    }
}

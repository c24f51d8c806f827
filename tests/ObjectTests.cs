using System;
using Xunit;
using static Interpreted;

public class ObjectTests
{
    [Fact]
    public void StringsAndTokens()
    {
        Assert.Equal("Hello, Ada", Run("Greet", "Ada"));
        Assert.Equal(typeof(Counter), Run("TypeToken"));
    }

    [Fact]
    public void CallsWriteBackOutArguments()
    {
        Assert.Equal(86, Run("ParseTwice", "42"));
        Assert.Equal(-1, Run("ParseTwice", "x"));
    }

    [Fact]
    public void NullableMembers()
    {
        Assert.Equal(6, Run("NullableSum", 5));
        Assert.Equal(-1, Run("NullableSum", new object[] { null }));
        Assert.Equal(5, Run("Coalesce", 5));
        Assert.Equal(-7, Run("Coalesce", new object[] { null }));
        Assert.Equal(5, Run("NullableValue", 5));
        Assert.Throws<InvalidOperationException>(() => Run("NullableValue", new object[] { null }));
    }

    [Fact]
    public void ObjectsAndStructs()
    {
        Assert.Equal(Samples.Build(3, 4), Run("Build", 3, 4));
        // A copy of a struct (ldloc, unbox.any) changes apart from the original.
        Assert.Equal(Samples.CopyStruct(1, 2), Run("CopyStruct", 1, 2));
        object point = new Point(1, 2);
        Assert.Equal(2, Run("Grown", point));
        Assert.Equal(new Point(1, 2), point);
    }

    [Fact]
    public void InstanceStaticAndReferencedFields()
    {
        Assert.Equal(908015, Run("Fields", 7));
        // stfld and calls on a struct in a field or an array element change that struct.
        Assert.Equal(Samples.WriteThroughReferences(3), Run("WriteThroughReferences", 3));
        // A readonly struct or member on a readonly field is not written back.
        Assert.Equal(305, Run("DayAfter", 4));
    }
}

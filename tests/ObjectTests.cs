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
    }

    [Fact]
    public void InstanceStaticAndReferencedFields()
    {
        Assert.Equal(8015, Run("Fields", 7));
    }
}

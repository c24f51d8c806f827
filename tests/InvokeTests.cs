using System.Reflection;
using Xunit;

public class InvokeTests
{
    private static object Run(string name, params object[] arguments)
    {
        MethodInfo method = typeof(Samples).GetMethod(name);
        return new Arithmetic(typeof(Samples).Module).Invoke(method, null, arguments);
    }

    [Fact]
    public void RunsLocalsBranchesAndSwitch()
    {
        Assert.Equal(4, Run("Pick", 4, 9, false));
        Assert.Equal(9, Run("Pick", 4, 9, true));
        Assert.Equal(12, Run("Score", 2));
        Assert.Equal(-1, Run("Score", 7));
    }
}

/*
 * Checks interpreted Pick for both branch outcomes and Score for a matched case and the default.
 */
using Xunit;
using static Interpreted;

public class InvokeTests
{
    [Fact]
    public void RunsLocalsBranchesAndSwitch()
    {
        Assert.Equal(4, Run("Pick", 4, 9, false));
        Assert.Equal(9, Run("Pick", 4, 9, true));
        Assert.Equal(12, Run("Score", 2));
        Assert.Equal(-1, Run("Score", 7));
    }
}

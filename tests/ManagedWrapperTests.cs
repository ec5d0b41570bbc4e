/*
 * Expects minitialize and then mterminate each to return zero.
 */
using Xunit;

public class ManagedWrapperTests
{
    [Fact]
    public void InitializeAndTerminateSucceed()
    {
        Assert.Equal(0, ManagedWrapper.minitialize());
        Assert.Equal(0, ManagedWrapper.mterminate());
    }
}

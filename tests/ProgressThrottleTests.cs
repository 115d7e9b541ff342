/*
 * Checks that ProgressThrottle reports due once, then stays quiet until about 100 ms have passed.
 */
namespace RenlaZo;

using System.Threading;
using Xunit;

public sealed class ProgressThrottleTests
{
    [Fact]
    public void AtMostOneDueCallPer100Ms()
    {
        ProgressThrottle throttle = new ProgressThrottle();
        Assert.True(throttle.Due());
        Assert.False(throttle.Due());
        Thread.Sleep(120);
        Assert.True(throttle.Due());
    }
}

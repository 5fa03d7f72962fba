using Xunit;

namespace DalreRo.Tests;

public class VideoTests
{
    [Fact]
    public void KeyframeRequestsMergeUntilConsumed()
    {
        var request = new KeyframeRequest();
        var wakes = 0;
        request.Request(() => wakes++);
        request.Request(() => wakes++);
        Assert.Equal(2, wakes);
        Assert.True(request.IsPending);
        Assert.True(request.Consume());
        Assert.False(request.IsPending);
        Assert.False(request.Consume());
    }
}

using System.Text;
using Xunit;

namespace DalreRo.Tests;

public class WireTests
{
    static Control Decode(string json) => Control.Decode(Encoding.UTF8.GetBytes(json));

    [Theory]
    [InlineData("{\"receivedFrames\":60,\"droppedFrames\":0,\"decodeMilliseconds\":4.5}", true)]
    [InlineData("{\"receivedFrames\":-1,\"droppedFrames\":0,\"decodeMilliseconds\":4.5}", false)]
    [InlineData("{\"receivedFrames\":60,\"droppedFrames\":-2,\"decodeMilliseconds\":4.5}", false)]
    [InlineData("{\"receivedFrames\":60,\"droppedFrames\":0,\"decodeMilliseconds\":1000.5}", false)]
    public void FeedbackOutsideItsBoundsIsRefused(string feedback, bool valid)
    {
        var json = "{\"version\":1,\"action\":\"feedback\",\"receiverVideoFeedback\":" + feedback + "}";
        if (valid) Assert.Equal(60, Decode(json).ReceiverVideoFeedback!.ReceivedFrames);
        else Assert.Equal("invalidPayload", Assert.Throws<WireException>(() => Decode(json)).Message);
    }
}

using Rennetor.Shared.Network;

namespace Rennetor.Tests.Shared;

public class NetworkHelperTests
{
    [Fact]
    public async Task MessageRoundTripsThroughFraming()
    {
        var ms = new MemoryStream();
        await NetworkHelper.SendMessageAsync(ms, NetworkMessage.Create(MessageType.LoginRequest, new[] { "a", "ü" }, "pc01"));
        ms.Position = 0;

        var back = await NetworkHelper.ReceiveMessageAsync(ms);

        Assert.Equal(MessageType.LoginRequest, back!.Type);
        Assert.Equal("pc01", back.SenderId);
        Assert.Equal(new[] { "a", "ü" }, back.GetPayload<string[]>());
    }

    [Fact]
    public async Task TruncatedBodyGivesNull()
    {
        var ms = new MemoryStream();
        await NetworkHelper.SendMessageAsync(ms, NetworkMessage.Create(MessageType.ClientHeartbeat, 1));
        var cut = new MemoryStream(ms.ToArray()[..^3]);

        Assert.Null(await NetworkHelper.ReceiveMessageAsync(cut));
    }

    [Fact]
    public async Task LengthOverDefaultCapGivesNull()
    {
        var prefix = BitConverter.GetBytes(16 * 1024 * 1024 + 1);

        Assert.Null(await NetworkHelper.ReceiveMessageAsync(new MemoryStream(prefix)));
    }
}

using Xunit;

namespace ServerParity.Tests;

public class Smoke
{
    [Fact]
    public void Runs() => Assert.True(true);
}

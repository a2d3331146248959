using OBVERA.LocalTools.ErrorReporting;
using Xunit;

namespace OBVERA.Tests.LocalTools.Services;

public class ErrorReportingTests
{
    [Fact]
    public void FailuresThatDifferOnlyInTheirSubjectShareAFingerprint()
    {
        string first = ErrorFingerprint.For(@"Repair failed for Artist - Song: can't open C:\My Songs\a_p.psarc at 0x1F (12 bytes)");
        string second = ErrorFingerprint.For(@"Repair failed for Band - Tune: can't open C:\Other\b_p.psarc at 0x2A (7 bytes)");
        string other = ErrorFingerprint.For("Repair failed for Artist - Song: out of memory");

        Assert.Equal(first, second);
        Assert.Equal("Repair failed for *: can't open <path> at # (# bytes)", first);
        Assert.NotEqual(first, other);
    }

    [Fact]
    public void LimiterThrottlesEachFingerprintOnItsOwn()
    {
        var limiter = new ErrorReportLimiter(3);

        bool[] same = [.. Enumerable.Range(0, 4).Select(_ => limiter.ShouldReport("a"))];

        Assert.Equal([true, true, true, false], same);
        Assert.True(limiter.ShouldReport("b"));
    }
}

/*
 * Pins InputValidation's range and path checks at their edges. Ports must lie from 1 to 65535, and
 * frame rates and bitrates between the published Min and Max constants inclusive. File paths must
 * reject empty strings, a leading ../ or ~/, NUL characters and lengths above MaxPathLength.
 */
using CyreMex.Avalonia.Services;
using Xunit;

namespace CyreMex.Avalonia.Tests;

public class InputValidationTests
{
    /// <summary>
    /// Each range is probed just outside and exactly on both edges; 0 and 65536 sit one step beyond
    /// the valid ports.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(65535, true)]
    [InlineData(65536, false)]
    public void Port_MustBeWithin1To65535(int port, bool valid)
        => Assert.Equal(valid, InputValidation.IsValidPort(port));

    // The validators repeat their bounds as literals; deriving the edges from the published
    // constants catches the two drifting apart as well as off-by-one comparisons.
    [Theory]
    [InlineData(InputValidation.MinFrameRate - 1, false)]
    [InlineData(InputValidation.MinFrameRate, true)]
    [InlineData(InputValidation.MaxFrameRate, true)]
    [InlineData(InputValidation.MaxFrameRate + 1, false)]
    public void FrameRate_IsBoundedInclusively(int fps, bool valid)
        => Assert.Equal(valid, InputValidation.IsValidFrameRate(fps));

    [Theory]
    [InlineData(InputValidation.MinBitrate - 1, false)]
    [InlineData(InputValidation.MinBitrate, true)]
    [InlineData(InputValidation.MaxBitrate, true)]
    [InlineData(InputValidation.MaxBitrate + 1, false)]
    public void Bitrate_IsBoundedInclusively(int bitrate, bool valid)
        => Assert.Equal(valid, InputValidation.IsValidBitrate(bitrate));

    /// <summary>
    /// A relative path under a folder is the only accepted case; each rejected one breaks a single
    /// rule.
    /// </summary>
    [Theory]
    [InlineData("recordings/clip.mp4", true)]
    [InlineData("", false)]
    [InlineData("../etc/passwd", false)]
    [InlineData("~/secret", false)]
    [InlineData("bad\0name", false)] // NUL is invalid on every platform
    public void FilePath_RejectsEmptyTraversalAndInvalidChars(string path, bool valid)
        => Assert.Equal(valid, InputValidation.IsValidFilePath(path));

    /// <summary>
    /// A path of exactly MaxPathLength letters passes and one more fails, so the cap is inclusive.
    /// </summary>
    [Theory]
    [InlineData(InputValidation.MaxPathLength, true)]
    [InlineData(InputValidation.MaxPathLength + 1, false)]
    public void FilePath_LengthIsCappedAtMaxPathLength(int length, bool valid)
        => Assert.Equal(valid, InputValidation.IsValidFilePath(new string('a', length)));
}

/*
 * Checks two command-line helpers. ShouldAutoGoLive accepts "--go-live" only as the sole argument
 * and throws ArgumentException when it is combined with another. ReadRecordingFrames pulls the
 * frame count out of self-test output.
 */
using System;
using Xunit;

namespace BrinoZo.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void GoLiveMustStandAlone()
        {
            Assert.True(Program.ShouldAutoGoLive(new[] { "--go-live" }));
            Assert.False(Program.ShouldAutoGoLive(new string[0]));
            Assert.Throws<ArgumentException>(() => Program.ShouldAutoGoLive(new[] { "--go-live", "--self-test" }));
        }

        [Fact]
        public void ReadRecordingFramesFindsTheCount()
        {
            // A count is read only from a "Local recording:" line that contains "| N frames" on
            // the same line. A missing prefix, a count on the next line, a count that overflows
            // int, and null input all give 0.
            Assert.Equal(1234, SelfTest.ReadRecordingFrames("Engine ok\r\nLocal recording: 5.0 s | 30 fps | 1234 frames\r\nAudio ok"));
            Assert.Equal(0, SelfTest.ReadRecordingFrames("Engine ok\n1234 frames"));
            Assert.Equal(0, SelfTest.ReadRecordingFrames("Local recording: stopped\n| 1234 frames"));
            Assert.Equal(0, SelfTest.ReadRecordingFrames("Local recording: | 99999999999999999999 frames"));
            Assert.Equal(0, SelfTest.ReadRecordingFrames(null));
        }
    }
}

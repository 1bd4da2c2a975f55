/*
 * Checks that BootIni.TranslateBootIniString, called with 0, 1, 3, moves every line that names
 * rdisk(0)partition(1) to partition(3), both the default line and the matching operating-system
 * entry. The entry on rdisk(1) keeps partition(1), although its partition number is also 1.
 */
using System;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    public class BootIniTests
    {
        [Fact]
        public void DefaultAndSourceLinesMoveToTheTargetPartitionOthersStay()
        {
            // The lines are joined with Environment.NewLine because the result is split on that
            // same separator, so the assertion compares line by line.
            string ini = string.Join(Environment.NewLine, new[]
            {
                "[boot loader]",
                "default=multi(0)disk(0)rdisk(0)partition(1)\\WINDOWS",
                "[operating systems]",
                "multi(0)disk(0)rdisk(0)partition(1)\\WINDOWS=\"Windows XP\" /fastdetect",
                "multi(0)disk(0)rdisk(1)partition(1)\\WINDOWS=\"Other disk\" /fastdetect",
            });

            string[] lines = BootIni.TranslateBootIniString(0, 1, 3, ini).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            Assert.Equal(new[]
            {
                "[boot loader]",
                "default=multi(0)disk(0)rdisk(0)partition(3)\\WINDOWS",
                "[operating systems]",
                "multi(0)disk(0)rdisk(0)partition(3)\\WINDOWS=\"Windows XP\" /fastdetect",
                "multi(0)disk(0)rdisk(1)partition(1)\\WINDOWS=\"Other disk\" /fastdetect",
            }, lines);
        }
    }
}

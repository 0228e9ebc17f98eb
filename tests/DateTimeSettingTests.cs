/*
 * Drives DateTimeSetting.ShouldRun with moments passed as text to the second. It checks that a
 * task fires at StartTime and then once per interval in each unit, and that a moment already past
 * at Load is not fired.
 */
using System;
using Xunit;

namespace SELDABEX.Tests
{
    public class DateTimeSettingTests
    {
        static string At(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm:ss");
        }

        [Theory]
        [InlineData("分钟", 1)]
        [InlineData("小时", 60)]
        [InlineData("天", 1440)]
        public void FallsDueAtStartTimeAndThenOnceEveryInterval(string unit, int minutesPerUnit)
        {
            DateTimeSetting t = new DateTimeSetting("Test");
            t.Load();
            // There are no Test lines in the settings, so GetValue gives "" and IsEnable stays
            // false.
            Assert.False(t.IsEnable);
            DateTime start = DateTime.Today.AddDays(2);
            TimeSpan step = TimeSpan.FromMinutes(2 * minutesPerUnit);
            t.StartTime = start;
            t.SplitNum = 2;
            t.SplitUnit = unit;
            Assert.False(t.ShouldRun(At(start.AddSeconds(-1))));
            Assert.True(t.ShouldRun(At(start)));
            Assert.False(t.ShouldRun(At(start.AddSeconds(1))));
            // LastCheck is start+1s here and the due moment is still start, so nothing fires. At
            // start+step+1s the due moment start+step is newer, so it fires once.
            Assert.False(t.ShouldRun(At(start + step - TimeSpan.FromSeconds(1))));
            Assert.True(t.ShouldRun(At(start + step + TimeSpan.FromSeconds(1))));
            Assert.False(t.ShouldRun(At(start + step + TimeSpan.FromSeconds(2))));
        }

        [Fact]
        public void AMomentPassedBeforeLoadingIsNotCaughtUp()
        {
            DateTimeSetting t = new DateTimeSetting("Test");
            t.Load();
            t.StartTime = DateTime.Now.AddHours(-1);
            t.SplitNum = 1;
            t.SplitUnit = "天";
            // Load set LastCheck to now, which is after StartTime, so the due moment StartTime is
            // not newer and does not fire.
            Assert.False(t.ShouldRun(""));
            Assert.True(t.ShouldRun(At(t.StartTime.AddDays(1).AddSeconds(1))));
        }
    }
}

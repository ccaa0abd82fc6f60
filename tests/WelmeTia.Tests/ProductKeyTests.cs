/*
 * Tests ProductKey's trial count and activation flag, which are kept in RegProperties. The
 * constructor saves the current values and Dispose writes them back, saving null as an empty
 * string, so a run leaves the registry as it found it.
 */
using System;
using Xunit;

namespace WelmeTia.Tests
{
    // the licence: the trial and the activation kept in the registry
    public class ProductKeyTests : IDisposable
    {
        private readonly string m_OldTrialDays = RegProperties.AppTrialDays;
        private readonly string m_OldActived = RegProperties.AppActived;

        public void Dispose()
        {
            RegProperties.AppTrialDays = m_OldTrialDays ?? "";
            RegProperties.AppActived = m_OldActived ?? "";
        }

        [Fact]
        public void FirstLookStartsA30DayTrialThatEnds()
        {
            // With an empty trial value both calls expect 30, so a second look on the same day
            // must not shorten the trial.
            RegProperties.AppTrialDays = "";
            Assert.Equal(30, ProductKey.TrialDays());
            Assert.Equal(30, ProductKey.TrialDays());

            // A start 31 days ago, stored as DateTime ticks, is past the 30 days, and -1 is
            // expected.
            RegProperties.AppTrialDays = DateTime.Now.AddDays(-31).Ticks.ToString();
            Assert.Equal(-1, ProductKey.TrialDays());
        }

        [Fact]
        public void SetActivatedTurnsActivationOnAndOff()
        {
            ProductKey.SetActivated(true);
            Assert.True(ProductKey.IsActivated);
            ProductKey.SetActivated(false);
            Assert.False(ProductKey.IsActivated);
        }
    }
}

/*
 * Tests NxJackSenseState and NxAudioDeviceState against the stub API, whose static state each test
 * clears first. Both tests depend on time: they pump the dispatcher through the classes' delayed
 * loading before expecting ValueChanged.
 */
using System.Collections.Generic;
using MaxxAudioPro;
using Xunit;

namespace WelmeTia.Tests
{
    // the API side of Nx power's neighbours: the headphone jack and Nx disabled for the audio device
    public class NxStateTests
    {
        private readonly List<int> m_Values = new List<int>();

        public NxStateTests()
        {
            MaxxAudioProAPI.Reset();
        }

        [Fact]
        public void JackSenseChangesReachValueChangedOnlyOnceLoaded()
        {
            NxJackSenseState jack = new NxJackSenseState();
            jack.ValueChanged += (sender, value) => m_Values.Add(value);

            // Value is expected to follow the service at once, but no ValueChanged is expected
            // before loading.
            MaxxAudioProAPI.SetValue(APIValueType.NxJackSenseState, 1);
            Assert.Equal(1, jack.Value);
            Assert.Empty(m_Values);

            // This pumps for 4.5 s. Only after that wait is the change to 0 expected to raise
            // ValueChanged.
            TestApi.PumpUntil(() => false, 4500);
            MaxxAudioProAPI.SetValue(APIValueType.NxJackSenseState, 0);
            Assert.Equal(new[] { 0 }, m_Values);
        }

        [Fact]
        public void AudioDeviceStateLoadsAfterItsTimeAndFollowsTheService()
        {
            // The service value is set before the state object exists. Once it loads, one
            // ValueChanged with 1 is expected, and the later 0 is expected at once, without
            // pumping.
            MaxxAudioProAPI.SetValue(APIValueType.NxDisableState, 1);
            NxAudioDeviceState state = new NxAudioDeviceState();
            state.ValueChanged += (sender, value) => m_Values.Add(value);

            Assert.True(TestApi.PumpUntil(() => m_Values.Count == 1));
            Assert.Equal(1, state.Value);
            MaxxAudioProAPI.SetValue(APIValueType.NxDisableState, 0);
            Assert.Equal(new[] { 1, 0 }, m_Values);
        }
    }
}

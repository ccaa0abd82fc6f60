/*
 * Each test clears the stub API, makes a fresh NxTracker and records every status change as
 * name/status. Expected statuses are built with AppHelper.GetResource, so the expected text
 * follows the resources instead of fixed strings. Meter readings arrive on dispatcher timers, so
 * the tests pump with TestApi.PumpUntil. Value changes are asserted right after SetValue, because
 * the stub raises ValueChanged inside that call.
 */
using System.Collections.Generic;
using System.Linq;
using MaxxAudioPro;
using Xunit;

namespace WelmeTia.Tests
{
    // head tracking through NxTracker over APIConnector and the stand-in
    public class NxTrackerTests
    {
        private readonly List<string> m_Statuses = new List<string>();
        private readonly NxTracking.NxTracker m_Tracker;

        public NxTrackerTests()
        {
            MaxxAudioProAPI.Reset();
            m_Tracker = new NxTracking.NxTracker();
            m_Tracker.TrackerStatusChanged += tracker => m_Statuses.Add(tracker.Name + "/" + tracker.Status);
        }

        static string Status(string name, string status)
        {
            return AppHelper.GetResource(name) + "/" + AppHelper.GetResource(status);
        }

        [Fact]
        public void CameraTrackerFollowsTheTrackingMeterWhilePowerIsOn()
        {
            // Power is on and the tracking meter reads eNxTracking before the tracker type is
            // chosen.
            MaxxAudioProAPI.SetValue(APIValueType.NXPower, 1);
            MaxxAudioProAPI.SetMeter(APIMeterValueType.Meter_NX_TrackingStatus, new float[] { (float)NxTrackingState.eNxTracking });

            m_Tracker.SetTrackerType(NxTracking.TrackerType.TrackerCamera);

            // Two statuses are expected, and only the second, camera tracking, is checked.
            Assert.True(TestApi.PumpUntil(() => m_Statuses.Count == 2));
            Assert.Equal(Status("TrackerCamera_Title", "TrackerCamera_Tracking"), m_Statuses[1]);

            // Turning power off is expected to drop the status to not tracking at once, without
            // pumping.
            MaxxAudioProAPI.SetValue(APIValueType.NXPower, 0);
            Assert.Equal(Status("TrackerCamera_Title", "TrackerCamera_NoTracking"), m_Statuses.Last());
        }

        [Fact]
        public void HeadPositionReachesTheTrackerMirroredOnceAndSweetSpotRecentres()
        {
            List<float[]> heads = new List<float[]>();
            m_Tracker.TrackerHeadChanged += values => heads.Add(values);
            // The stub returns a fresh copy of this reading on every poll.
            MaxxAudioProAPI.SetMeter(APIMeterValueType.Meter_NX_IconHeadPosition, new float[] { 0.1f, 0.2f, 0.3f, 0.4f });
            m_Tracker.SetTrackerType(NxTracking.TrackerType.TrackerCamera);

            Assert.True(TestApi.PumpUntil(() => heads.Count >= 2));
            // The second and third components come back negated (0.2 to -0.2, 0.3 to -0.3), while
            // the first and fourth are kept.
            Assert.Equal(new float[] { 0.1f, -0.2f, -0.3f, 0.4f }, heads[0]);
            // The second report equals the first, so later polls of the same reading are not
            // mirrored again.
            Assert.Equal(heads[0], heads[1]);

            m_Tracker.SweetSpot();
            // SweetSpot is expected to write 1 to NxSweetSpot.
            Assert.Equal(1, MaxxAudioProAPI.GetValue(APIValueType.NxSweetSpot));
        }

        [Fact]
        public void ImuTrackerSelectsDeviceZeroAndFollowsItsState()
        {
            // Device 1 is active before the switch, and choosing the IMU tracker is expected to
            // select device 0.
            MaxxAudioProAPI.SetValue(APIValueType.NxIMUDevice, 1);

            m_Tracker.SetTrackerType(NxTracking.TrackerType.TrackerIMU);

            Assert.Equal(0, NxIMUDevice.GetIMUDevice());
            // eYellow is expected to show as searching, and eRed (below) as no tracking.
            MaxxAudioProAPI.SetValue(APIValueType.NxIMUDeviceState, (double)NxDeviceState.eYellow);
            Assert.True(TestApi.PumpUntil(() => m_Statuses.Count == 2));
            Assert.Equal(Status("TrackerIMU_Title", "TrackerIMU_Searching"), m_Statuses[1]);

            MaxxAudioProAPI.SetValue(APIValueType.NxIMUDeviceState, (double)NxDeviceState.eRed);
            Assert.True(TestApi.PumpUntil(() => m_Statuses.Count == 3));
            Assert.Equal(Status("TrackerIMU_Title", "TrackerIMU_NoTracking"), m_Statuses[2]);
        }
    }
}

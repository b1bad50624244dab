using System;
using System.Threading;
using Rewired;
using Xunit;

/// <summary>
/// Job 6: controller input keeps the display awake. This machine takes the pre-10.7 branch, which
/// nudges the idle timer (UpdateSystemActivity) at most once every 30 seconds.
/// </summary>
public class SleepTests {

    [Fact]
    public void InputNudgesTheIdleTimerAtMostEvery30Seconds() {
        using(TestHost host = new TestHost(false, "gamepad")) {
            host.Frame();
            // The helper's first nudge may come 30 seconds after its clock started.
            double wait = 30.5 - Rewired.Utils.Classes.Utility.Stopwatch.Global.elapsedSeconds;
            if(wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            host.Frame();
            Assert.DoesNotContain("power", host.Received());

            MacStub.SetElementValue(host.Devices["gamepad"], 2, 255);
            host.Frame();
            Assert.Contains("power UpdateSystemActivity 0\n", host.Received());

            MacStub.SetElementValue(host.Devices["gamepad"], 7, 1);
            host.Frame();
            host.Frame();
            Assert.Equal(1, host.Received().Split("power").Length - 1);
        }
    }
}

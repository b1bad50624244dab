/*
 * Keeps a Mac from idling into sleep while controller input keeps arriving. Callers report input
 * with HadInput and call Update periodically. Update follows one of two strategies, chosen once in
 * the static constructor from the OS version. On 10.7 and later it holds a power assertion that
 * prevents idle display sleep, creating it after new input and releasing it after 30 seconds
 * without input. On earlier versions it calls UpdateSystemActivity at most once every 30 seconds
 * after new input. Dispose releases any held assertion, and after disposal HadInput and Update
 * return at once.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

namespace Rewired.OSX {

    #region SystemSleepHelper

    public class SystemSleepHelper : IDisposable {

        private const uint kIOPMAssertionLevelOn = 255;
        private const uint kIOPMAssertionLevelOff = 0;

        private enum PowerLevel : byte {
            None = 0,
            Minimal = 1,
            Low = 2,
            Medium = 3,
            High = 4,
        }

        /// <summary>
        /// IOKit results are marshalled as IntPtr, and success is a zero value.
        /// </summary>
        private static IntPtr kIOReturnSuccess = IntPtr.Zero;
        private static readonly CfString kAssertionName;
        private static readonly CfString kIOPMAssertionTypePreventUserIdleDisplaySleep;
        private static readonly bool userIsActiveSupported;

        /// <summary>
        /// Input counts as new only while lastInputTimestamp is later than updateActiveTimestamp.
        /// That second timestamp marks the last activity report or assertion release.
        /// </summary>
        private double lastInputTimestamp;
        private double updateActiveTimestamp;
        private bool displaySleepAssertionOn;
        private uint displaySleepAssertionID;
        private bool disposed;

        [DllImport("/System/Library/Frameworks/CoreServices.framework/Frameworks/OSServices.framework/OSServices", EntryPoint = "UpdateSystemActivity", CallingConvention = CallingConvention.Cdecl)]
        private static extern short UpdateSystemActivity(byte OverallAct);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionRelease", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr IOPMAssertionRelease(uint AssertionID);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionCreateWithDescription", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr IOPMAssertionCreateWithDescription(IntPtr AssertionType, IntPtr Name, IntPtr Details, IntPtr HumanReadableReason, IntPtr LocalizationBundlePath, double Timeout, IntPtr TimeoutAction, out uint AssertionID);
        
        static SystemSleepHelper() {
            kAssertionName = new CfString("Controller Input");
            var version = Environment.OSVersion.Version;
            // Version 10.6 gives false; 10.7 or any major version above 10 gives true.
            userIsActiveSupported = version.Major > 10 || (version.Major == 10 && version.Minor >= 7);
            // The assertion type string is created only when the assertion path can run, and is
            // left null otherwise.
            if(!userIsActiveSupported) return;
            kIOPMAssertionTypePreventUserIdleDisplaySleep = new CfString("PreventUserIdleDisplaySleep");
        }

        /// <summary>
        /// Call any time user input is detected to ensure system sleep is reset.
        /// </summary>
        public void HadInput() {
            if(disposed) return;
            lastInputTimestamp = Stopwatch.Global.elapsedSeconds;
        }

        public void Update() {
            if(disposed) return;
            if(userIsActiveSupported) {
                OSX_10_7_OrHigher();
            } else {
                OSX_Pre_10_7();
            }
        }

        private void OSX_Pre_10_7() {
            var elapsedSeconds = Stopwatch.Global.elapsedSeconds;
            // Example: activity reported at 100 and input at 110. At 125 the gap is 25, so nothing
            // happens. At 130 the call is made and updateActiveTimestamp becomes 130.
            if(lastInputTimestamp <= updateActiveTimestamp || elapsedSeconds - updateActiveTimestamp < 30.0) return;

            // Reset the sleep timer
            UpdateSystemActivity(0);
            updateActiveTimestamp = elapsedSeconds;
        }

        private void OSX_10_7_OrHigher() {
            if(displaySleepAssertionOn) {
                // Thirty seconds after the last input, the assertion is released. Because the
                // release moves updateActiveTimestamp to now, the check below stays false until
                // HadInput runs again.
                if(Stopwatch.Global.elapsedSeconds - lastInputTimestamp >= 30.0) {
                    DisableSleepManagement();
                    return;
                }
            }
            // If an assertion is already held, EnableSleepManagement returns early, so repeated
            // input does not stack assertions.
            if(lastInputTimestamp > updateActiveTimestamp) {
                EnableSleepManagement();
            }
        }

        private void EnableSleepManagement() {
            if(displaySleepAssertionOn) return;
            // A timeout of 0.0 and zero pointers are passed for the optional arguments. The new
            // assertion's ID is written straight into the field that DisableSleepManagement
            // releases.
            var value = IOPMAssertionCreateWithDescription(
                (IntPtr)kIOPMAssertionTypePreventUserIdleDisplaySleep,
                (IntPtr)kAssertionName,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                0.0,
                IntPtr.Zero,
                out displaySleepAssertionID
            );
            // On failure the flag stays false, so a later Update with newer input tries again.
            if(value == kIOReturnSuccess) {
                displaySleepAssertionOn = true;
                return;
            }
        }
        
        private void DisableSleepManagement() {
            if(!displaySleepAssertionOn) return;
            var value = IOPMAssertionRelease(displaySleepAssertionID);
            // On failure the ID and flag are kept, so the next Update after 30 idle seconds
            // attempts the release again.
            if(value == kIOReturnSuccess) {
                displaySleepAssertionOn = false;
                updateActiveTimestamp = Stopwatch.Global.elapsedSeconds;
                displaySleepAssertionID = 0;
                return;
            }
        }

        #region IDisposable Pattern

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing) {
            if(disposed) return;
            // From the finalizer, disposing is false, so only the flag is set and a held assertion
            // is not released here.
            if(disposing) {

                DisableSleepManagement();
            }

            disposed = true;
        }

        ~SystemSleepHelper() {
            Dispose(false);
        }

        #endregion

    }

    #endregion

}

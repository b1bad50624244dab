/*
 * Turns joystick input from a HID device monitor into per-controller axis and button data that the
 * input system pulls each frame. The monitor reports element changes through a callback that only
 * queues pooled events under a lock; Update drains that queue into each JoystickDevice, polls the
 * devices, maps their raw elements through a hardware map into axis and button values, and closes
 * the frame. Device attach or detach callbacks set a pending flag, so the next Update rebuilds the
 * device list, keeps ids and state for devices that reappear, and raises connect and disconnect
 * events. A registry of past devices lets a reconnected joystick get back its earlier ids.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms;


/// <summary>
/// OS X platform input manager.
/// Joysticks only.
/// Does not support any other input device types.
/// </summary>
internal class JoystickInputManager : PlatformInputManager
{
    #region Constants

    public const bool VerboseLogging = false;
    /// <summary>
    /// Passed to the HID monitor when Initialize creates it.
    /// </summary>
    public const bool AutoRefreshDevices = true;

    #endregion

    #region Variables

    /// <summary>
    /// Read in Initialize to decide whether the HID monitor uses enhanced device support.
    /// </summary>
    private Rewired.Data.ConfigVars configVars; // ReInput config vars
    /// <summary>
    /// Created in Initialize and disposed in OnDestroy, so it is null before Initialize and after
    /// OnDestroy; Update and GetDeviceList dereference it without a null check.
    /// </summary>
    private HidJoystickMonitor hidMonitor; // HID device monitor
    /// <summary>
    /// Set to the new device count by RefreshDevices and used as the loop bound over joysticks
    /// everywhere, so it must stay in step with the list it describes.
    /// </summary>
    private int joystickCount; // holds the # of available joysticks
    /// <summary>
    /// Replaced with a new list on every refresh; after AssignJoystickIds it is sorted by
    /// inputManagerId.
    /// </summary>
    private List<JoystickDevice> joysticks; // holds the joystick info and hardware values
    /// <summary>
    /// Keeps entries for every joystick seen so far, including ones no longer attached, so ids can
    /// be restored when a device reappears.
    /// </summary>
    private JoystickRegistry registry; // ids of known joysticks
    /// <summary>
    /// Set by SystemDeviceConnected and SystemDeviceDisconnected and cleared by RefreshDeviceList
    /// at the start of the next Update.
    /// </summary>
    private bool deviceChangePending;
    /// <summary>
    /// Holds the UpdateControllerData method, set in the constructor so GetInputDataUpdateDelegate
    /// hands out the same delegate instance each time.
    /// </summary>
    private Action<int, ControllerDataUpdater> inputDataUpdateDelegate; // delegate for update controller data
    /// <summary>
    /// Filled by OnElementChanged and drained by ProcessEventQueue and ClearEventQueue; every
    /// access goes through eventQueueLock.
    /// </summary>
    private Queue<PendingInputEvent> eventQueue; // keeps track of buffered input messages
    /// <summary>
    /// Gates OnElementChanged. It starts false, drops to false when a device change is signalled,
    /// and turns true again after the device list is refreshed.
    /// </summary>
    private bool isAcceptingInput;
    /// <summary>
    /// Set to this instance in the constructor.
    /// </summary>
    private PlatformInputManager primaryManager;
    /// <summary>
    /// Its HadInput method becomes each JoystickDevice's wake delegate, and Update advances it once
    /// per frame.
    /// </summary>
    private Rewired.OSX.SystemSleepHelper sleepHelper;

    // Locks
    private readonly object eventQueueLock = new object();

    /// <summary>
    /// Given the bridged hardware description of a new device, returns its default hardware map;
    /// each JoystickDevice calls it once while it is built.
    /// </summary>
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap; // Method to get default hardware joystick map when initializing a joystick
    /// <summary>
    /// Called once for each joystick that neither old state nor the registry could match, to get
    /// its rewiredId.
    /// </summary>
    private Func<int> getNewJoystickId; // gets a new unique joystick id
    #endregion

    #region Public Properties

    [CustomObfuscation(rename = false)]
    public override int deviceCount { get { return joystickCount; } }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager { get { return primaryManager; } }

    [CustomObfuscation(rename = false)]
    public override IInputSource inputSource { get { return null; } }

    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.HardwareInputManager; } }

    #endregion

    #region Constructors

    /// <summary>
    /// Only stores the callbacks and creates the joystick list and sleep helper; the registry,
    /// event queue and HID monitor are not created until Initialize, so Update must not run before
    /// Initialize.
    /// </summary>
    public JoystickInputManager(Rewired.Data.ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        this.configVars = configVars;
        getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
        this.getNewJoystickId = getNewJoystickId;
        primaryManager = this;
        inputDataUpdateDelegate = UpdateControllerData;
        joysticks = new List<JoystickDevice>();
        sleepHelper = new Rewired.OSX.SystemSleepHelper();
    }

    #endregion

    #region Public Methods

    // Base

    [CustomObfuscation(rename = false)]
    public override void Initialize() {
        // The registry is created here, not in the constructor, so calling Initialize again would
        // drop every remembered device.
        registry = new JoystickRegistry();
        eventQueue = new Queue<PendingInputEvent>(24);
        // The monitor receives the element callback and the attach and detach callbacks; from here
        // on OnElementChanged, OnDeviceAttached and OnDeviceDetached can be invoked by it.
        hidMonitor = new HidJoystickMonitor(AutoRefreshDevices, configVars.GetPlatformVar_useEnhancedDeviceSupport(), OnElementChanged, OnDeviceAttached, OnDeviceDetached);
        // Subscribe to application focus changes
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
    }

    /// <summary>
    /// Update runs one frame in a fixed order: rebuild the device list if a change is pending, let
    /// the monitor refresh, set each joystick's button update loop, apply queued events, poll every
    /// joystick, then finish the frame and advance the sleep helper. The refresh comes first so the
    /// later steps already see the new list, and the queue is applied before polling so the mapped
    /// values read this frame's events.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType currentUpdateLoop) {
        if(deviceChangePending) {
            RefreshDeviceList(); // refresh the device list
        }
        // With the update loop set before ProcessEventQueue, button values written from queued
        // events land in the buffer for the loop that is running.
        hidMonitor.RefreshIfSynchronous();
        for(int i = 0; i < joystickCount; i++) {
            JoystickDevice siJoy = joysticks[i];
            if(siJoy == null) continue;
            siJoy.SetButtonUpdateLoop(currentUpdateLoop);
        }
        ProcessEventQueue();
        UpdateJoysticks(); // Poll each joystick for device changes
        for(int i = 0; i < joystickCount; i++) {
            JoystickDevice joystick = joysticks[i];
            if(joystick == null) continue;
            // FinishFrame clears each button's "was true this frame" flags after polling, so those
            // flags last for exactly one Update.
            joystick.FinishFrame();
        }
        sleepHelper.Update();
    }

    // Properly destroys input manager object
    // Called by Rewired to shutdown the input manager
    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // Each resource is nulled after Dispose so a second OnDestroy call skips it.
        if(hidMonitor != null) {
            hidMonitor.Dispose();
            hidMonitor = null;
        }

        if(sleepHelper != null) {
            sleepHelper.Dispose();
            sleepHelper = null;
        }

        // Unsubscribe from callback
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
    }

    // Returns the delegate used to fill controller data
    [CustomObfuscation(rename = false)]
    public override System.Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        // The delegate is built once in the constructor, so repeated calls return the same
        // instance.
        return inputDataUpdateDelegate;
    }

    // Fills a controller data object that contains updated input information about all elements on the controller.
    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        // Finds the joystick by a linear search for inputManagerId, not by index, so a gap in the
        // id sequence does not matter. An id with no joystick only logs an error and leaves data
        // unchanged.
        int i;
        for(i = 0; i < joystickCount; i++) {
            if(joysticks[i].inputManagerId != inputManagerId) continue;
            joysticks[i].FillData(data);
            return;
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    // Called by Rewired when something has happened that may indicate a new device has been connected, but we don't know for sure if something was connected
    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Input stops being buffered until the next Update has rebuilt the device list, so element
        // events that arrive mid-change are dropped rather than queued against the old list.
        deviceChangePending = true;
        isAcceptingInput = false;
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    // Called by Rewired when something has happened that may indicate a device has been removed, but we don't know for sure if a device was disconnected
    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        deviceChangePending = true;
        isAcceptingInput = false;
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    // Not Supported
    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }

    /// <summary>
    /// No mouse or keyboard source is offered; callers get null.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    #endregion

    #region Private Methods

    #region Init

    // Initialize and update joystick data
    private void RefreshDevices() {
        // Get a list of available devices from HID manager
        RefreshDevices(GetDeviceList());
    }

    /// <summary>
    /// Rebuilds the joystick list from devices and reports differences. The previous list is
    /// searched for unusable joysticks, which are reported as disconnected; a new JoystickDevice is
    /// made for every device; ids and state are carried over by AssignJoystickIds; then new and old
    /// lists are compared by source to find connections and disconnections. Example: old list {A,
    /// B}, devices {B, C}, so C is reported connected and A disconnected, while the new B keeps B's
    /// ids and state.
    /// </summary>
    private void RefreshDevices(List<HidJoystick> devices) {
        List<JoystickDevice> oldJoysticks = joysticks;
        int i;
        int j;
        int oldCount = joystickCount;
        bool found;
        joysticks = new List<JoystickDevice>(); // create a new list
        joystickCount = devices.Count; // set new count so we can use this wherever
        List<JoystickDevice> unusableJoysticks = new List<JoystickDevice>();
        // Walks backwards so RemoveAt does not shift entries not yet visited. Unusable joysticks
        // leave the old list here, so they cannot hand their ids or state to a new device and are
        // reported as disconnected once, below.
        for(i = oldCount - 1; i >= 0; i--) {
            if(oldJoysticks[i] != null && !oldJoysticks[i].IsUsable) { unusableJoysticks.Add(oldJoysticks[i]); oldJoysticks.RemoveAt(i); } // discard controllers that are listed as disconnected
        }
        // Recounted because the loop above may have removed entries; the comparisons below use
        // only the usable old joysticks.
        oldCount = oldJoysticks != null ? oldJoysticks.Count : 0;
        // Create a joystick for every device
        for(i = 0; i < joystickCount; i++) {
            // The position in the device list becomes the hardware index, which AssignJoystickIds
            // sorts on first.
            JoystickDevice joystick = new JoystickDevice(devices[i], i, getHardwareJoystickMap, sleepHelper.HadInput);
            joysticks.Add(joystick);
        }
        // After this call the new list is sorted by inputManagerId, so the loops below run in id
        // order.
        AssignJoystickIds(oldCount, joystickCount, oldJoysticks, joysticks);
        for(i = 0; i < joystickCount; i++) {
            // Raised for every joystick in the new list, matched or not, before any connect or
            // disconnect notification.
            if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(joysticks[i]));
        }
        List<JoystickDevice> connected = new List<JoystickDevice>();
        List<JoystickDevice> disconnected = new List<JoystickDevice>();
        disconnected.AddRange(unusableJoysticks);
        // Joysticks that were not in the previous poll
        for(i = 0; i < joystickCount; i++) {
            found = false;
            for(j = 0; j < oldCount; j++) {
                // Passes true to the source comparison, as HasDeviceListChanged does, so a device
                // counts as new under the same test that triggered the refresh.
                if(joysticks[i].source.Matches(oldJoysticks[j].source, true)) {
                    found = true;
                    break;
                }
            }
            if(found) continue;
            connected.Add(joysticks[i]);
        }
        // Joysticks that are not in the latest poll
        for(i = 0; i < oldCount; i++) {
            found = false;
            for(j = 0; j < joystickCount; j++) {
                if(oldJoysticks[i].source.Matches(joysticks[j].source, true)) {
                    found = true;
                    break;
                }
            }
            if(found) continue;
            disconnected.Add(oldJoysticks[i]);
        }
        // Notify about removed joysticks
        for(i = 0; i < disconnected.Count; i++) {
            // All disconnections are reported before any connection.
            NotifyConnectionChanged(disconnected[i], false);
        }
        // Notify about new joysticks
        for(i = 0; i < connected.Count; i++) {
            NotifyConnectionChanged(connected[i], true);
        }
        // Input buffering resumes only once the new list and its ids are in place.
        isAcceptingInput = true;
    }

    #endregion

    #region Poll

    /// <summary>
    /// Drains the whole queue while holding the lock, so the monitor callback waits until every
    /// pending event has been applied. Each event goes to the joystick whose source is that same
    /// object; an event for a source not in the current list is dropped, and every event goes back
    /// to the pool either way.
    /// </summary>
    private void ProcessEventQueue() {
        // take buffered events while we're polling
        PendingInputEvent pendingEvent;
        int i;
        lock(eventQueueLock) {
            while(eventQueue.Count > 0) {
                // get device event
                pendingEvent = eventQueue.Dequeue();
                // map event to our device
                for(i = 0; i < joystickCount; i++) {
                    // The casts to object force a reference comparison, so matching is by identity
                    // and not by any equality the source type may define.
                    if((object)joysticks[i].source != (object)pendingEvent.source) continue;
                    // send event
                    joysticks[i].ApplyStickInput((StickComponent)pendingEvent.elementType, pendingEvent.stickIndex,
                        pendingEvent.elementIndex, pendingEvent.value, pendingEvent.timestamp);
                    break;
                }
                PendingInputEvent.Release(pendingEvent);
            }
        }
    }

    /// <summary>
    /// Each joystick's Update reads detailed device state when it has one and recomputes its mapped
    /// axes and buttons.
    /// </summary>
    private void UpdateJoysticks() {
        for(int i = 0; i < joystickCount; i++) {
            if(joysticks[i] == null) continue;
            joysticks[i].Update();
        }
    }
    #endregion
    #region Init

    // Asks the HID monitor for an updated collection of devices
    private List<HidJoystick> GetDeviceList() {
        hidMonitor.RefreshAndGetCount(); // cause the HID monitor to refresh the device list
        // Copied so later refreshes inside the monitor cannot change the list this manager works
        // from.
        return new List<HidJoystick>(hidMonitor.GetDevices()); // make a copy of the list
    }

    // Gives the new joysticks the ids and state of the previous joysticks
    private void AssignJoystickIds(int oldCount, int newCount, List<JoystickDevice> oldJoysticks, List<JoystickDevice> newJoysticks) {
        // Ids are handed out in four steps, each touching only joysticks that still have
        // inputManagerId -1: copy state from an old joystick that matches strictly, then under the
        // relaxed pass; restore ids from registry records, strict then relaxed; finally assign the
        // lowest free inputManagerId and a fresh rewiredId. The strict step runs first so an exact
        // match is claimed before a looser one can take it.
        JoystickDevice joystick;
        int i;
        // Sort by hardware index
        if(newCount > 0) newJoysticks.Sort(JoystickDevice.CompareByHardwareIndex);
        // Carry over ids and state of the old joysticks
        if(oldCount > 0 && newCount > 0) {
            CopyMatchingStates(newCount, newJoysticks, oldCount, oldJoysticks, JoystickRegistry.MatchMode.Strict);
            CopyMatchingStates(newCount, newJoysticks, oldCount, oldJoysticks, JoystickRegistry.MatchMode.Relaxed);
        }
        // Restore ids of joysticks that were known before
        AssignRegisteredIds(newCount, newJoysticks, JoystickRegistry.MatchMode.Strict);
        AssignRegisteredIds(newCount, newJoysticks, JoystickRegistry.MatchMode.Relaxed);
        // Assign new ids to joysticks that didn't have an old match
        for(i = 0; i < newCount; i++) {
            joystick = newJoysticks[i];
            if(joystick == null) continue;
            if(joystick.inputManagerId >= 0) continue;
            // Computed against newJoysticks, which by now holds every id kept or restored above,
            // so the new id cannot collide with one of them.
            joystick.inputManagerId = GetFreeInputManagerId(newJoysticks);
            joystick.rewiredId = getNewJoystickId();
            // A fresh record lets this device be recognised if it is unplugged and plugged in
            // again later.
            registry.AddRecord(joystick);
        }
        // Sort by inputManagerId
        newJoysticks.Sort(JoystickDevice.CompareByInputManagerId);
    }

    /// <summary>
    /// Any other joystick with the given input manager id will have its id reassigned to -1.
    /// </summary>
    private void ClearDuplicateInputManagerId(List<JoystickDevice> joysticks, int keepIndex, int inputManagerId) {
        // The joystick at index keepIndex keeps inputManagerId. Every other holder of that id is
        // reset to -1 so it gets a new id.
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            if(i == keepIndex) continue;
            if(joysticks[i] == null) continue;
            if(joysticks[i].inputManagerId != inputManagerId) continue;
            // There is a conflict. Remove this id from old listings.
            joysticks[i].inputManagerId = -1;
        }
    }

    /// <summary>
    /// Returns true when no non-null joystick in the list holds inputManagerId; with an empty list
    /// every id is free.
    /// </summary>
    private bool IsInputManagerIdFree(List<JoystickDevice> joysticks, int inputManagerId) {
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            if(joysticks[i] == null) continue;
            if(joysticks[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id no joystick holds. Example: ids {0, 2, -1} give 1; ids
    /// {0, 1} give 2. The loop always ends, because a list of n joysticks can use at most n
    /// distinct ids, so some value in 0..n is free.
    /// </summary>
    private int GetFreeInputManagerId(List<JoystickDevice> joysticks) {
        int i, j;
        bool used;
        int count = joysticks.Count;
        for(i = 0; ; i++) {
            used = false;
            for(j = 0; j < count; j++) {
                if(joysticks[j] == null) continue;
                if(joysticks[j].inputManagerId == i) { used = true; break; }
            }
            if(used) continue;
            return i; // free id found
        }
    }

    /// <summary>
    /// Compares rewiredId of every entry; a null list means no match, but a null entry inside the
    /// list is not skipped.
    /// </summary>
    private bool ContainsRewiredId(List<JoystickDevice> joysticks, int rewiredId) {
        if(joysticks == null) return false;
        for(int i = 0; i < joysticks.Count; i++) {
            if(joysticks[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    /// <summary>
    /// Gives each still unassigned new joystick the ids and state of the first old joystick that
    /// matches it. An old joystick whose rewiredId is already held by a new one is skipped, so each
    /// old state is handed on at most once.
    /// </summary>
    private void CopyMatchingStates(int newCount, List<JoystickDevice> newJoysticks, int oldCount, List<JoystickDevice> oldJoysticks, JoystickRegistry.MatchMode mode) {
        int i, j;
        JoystickDevice newJoystick, oldJoystick;
        // GetMatchScore yields 2 on a match and 0 otherwise, so under either threshold only a
        // matching pair passes; the modes differ in the strict flag handed to the comparison.
        int minScore = mode == JoystickRegistry.MatchMode.Strict ? 2 : 1;
        bool strict = mode == JoystickRegistry.MatchMode.Strict;
        for(i = 0; i < newCount; i++) {
            newJoystick = newJoysticks[i];
            if(newJoystick == null) continue;
            if(newJoystick.inputManagerId >= 0) continue; // already has an id
            for(j = 0; j < oldCount; j++) {
                oldJoystick = oldJoysticks[j];
                if(oldJoystick == null) continue;
                // CopyStateFrom below gives the new joystick the old rewiredId, which is what
                // makes this check exclude that old joystick for later new joysticks.
                if(ContainsRewiredId(newJoysticks, oldJoystick.rewiredId)) continue; // id already taken by a new joystick
                if(newJoystick.GetMatchScore(oldJoystick, strict) < minScore) continue; // mismatch
                // matches. take over the state of the old joystick.
                newJoystick.CopyStateFrom(oldJoystick);
                // Keeps the registry entry for this rewiredId up to date with the device's current
                // details and ids.
                registry.AddOrUpdateRecord(newJoystick);
                break;
            }
        }
    }

    /// <summary>
    /// For joysticks still without an id, looks up a registry record and reuses its rewiredId and
    /// inputManagerId. If another joystick already holds the recorded inputManagerId, the lowest
    /// free id is used and written back into the record, so the record follows the device.
    /// </summary>
    private void AssignRegisteredIds(int count, List<JoystickDevice> joysticks, JoystickRegistry.MatchMode mode) {
        JoystickRegistry.JoystickRecord record;
        JoystickDevice joystick;
        int i;
        int inputManagerId;
        for(i = 0; i < count; i++) {
            joystick = joysticks[i];
            if(joystick == null) continue;
            if(joystick.inputManagerId >= 0) continue; // already valid
            // FindRecord skips records whose rewiredId a joystick in this list already holds, so
            // two devices cannot restore the same record.
            record = FindRecord(joystick, joysticks, mode);
            if(record == null) continue;
            inputManagerId = record.inputManagerId;
            // Records with a negative inputManagerId carry no usable id and are passed over.
            if(inputManagerId < 0) continue;
            if(!IsInputManagerIdFree(joysticks, inputManagerId)) { // the recorded id is used by another joystick, we need a new one
                inputManagerId = GetFreeInputManagerId(joysticks);
                record.inputManagerId = inputManagerId;
            }
            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = record.rewiredId;
            registry.AddOrUpdateRecord(joystick);
        }
    }

    /// <summary>
    /// Returns the first record in insertion order that matches under mode, has a non-negative
    /// inputManagerId and whose rewiredId is not yet used in joysticks; null if none.
    /// </summary>
    private JoystickRegistry.JoystickRecord FindRecord(JoystickDevice joystick, List<JoystickDevice> joysticks, JoystickRegistry.MatchMode mode) {
        List<JoystickRegistry.JoystickRecord> records = registry.records;
        for(int i = 0; i < records.Count; i++) {
            if(records[i].inputManagerId < 0) continue;
            if(!records[i].Matches(joystick, mode, false)) continue; // not a match
            if(ContainsRewiredId(joysticks, records[i].rewiredId)) continue; // record already matched to some other joystick
            return records[i];
        }
        return null;
    }
    #endregion

    /// <summary>
    /// Reads the monitor's device list and only rebuilds when it differs, so a device signal that
    /// changed nothing leaves ids, state and events untouched. Both flags are reset either way.
    /// </summary>
    private void RefreshDeviceList() {
        List<HidJoystick> devices = GetDeviceList();
        if(HasDeviceListChanged(devices)) {
            // device list is different than old one - process connections/disconnections
            RefreshDevices(devices);
        }
        deviceChangePending = false; // reset state
        isAcceptingInput = true; // allow input processing to continue
    }

    // Is the new controller list different than the old list?
    private bool HasDeviceListChanged(List<HidJoystick> devices) {
        // Reports a change when any current joystick is unusable, when a device has no matching
        // current joystick, or when a current joystick has no matching device. Both directions are
        // checked, so the same number of devices with different members still counts as a change.
        int i, j;
        int newCount;
        bool found;

        for(i = 0; i < joystickCount; i++) {
            // a disconnected joystick always counts as a change
            if(joysticks[i] != null && !joysticks[i].IsUsable) return true;
        }

        newCount = devices.Count;
        for(i = 0; i < newCount; i++) {
            // Check if the new devices are in the old list
            found = false;
            for(j = 0; j < joystickCount; j++) {
                if(devices[i].Matches(joysticks[j].source, true)) {
                    found = true;
                    break;
                }
            }
            if(!found) return true;
        }

        for(i = 0; i < joystickCount; i++) {
            // Check if the old joysticks are in the new list
            if(joysticks[i] == null) continue;
            found = false;
            for(j = 0; j < newCount; j++) {
                if(joysticks[i].source.Matches(devices[j], true)) {
                    found = true;
                    break;
                }
            }
            if(!found) return true;
        }
        return false;
    }

    // Notify joystick connected/disconnected
    private void NotifyConnectionChanged(JoystickDevice joystick, bool connected) {
        // ToBridgedController returns null for a joystick that is no longer usable, and that null
        // is what the event then receives.
        if(connected) {
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(joystick.ToBridgedController());
        } else {
            // The disconnect arguments carry only rewiredId, so they can be built even for a
            // joystick whose source is gone.
            if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }
    #region Buffered Input Callback

    // This puts element event data into a custom object and buffers it for input processing
    private void OnElementChanged(HardwareInputSource source, int elementType, int stickIndex, int elementIndex, int value) {
        // Events are refused until a device list has been built and whenever a device change is
        // pending.
        if(!isAcceptingInput) return; // not initialized yet
        if(source == null) return;
        // Data is kept if the app may run in the background or joystick input is currently
        // allowed; otherwise it is dropped before it reaches the queue.
        if(!ReInput.applicationRunInBackground && !ReInput.IsInputAllowed(ControllerType.Joystick)) return; // we don't want this data
        // Keep as little work in here as possible for speed as this method is called on a separate thread. Put all our conversion stuff in the Update().
        lock(eventQueueLock) {
            // The timestamp is taken when the event arrives, not when it is applied, so stick and
            // button values keep the arrival time.
            eventQueue.Enqueue(PendingInputEvent.Create(source, elementType, stickIndex, elementIndex, value, ReInput.realTime));
        }
    }

    private void OnDeviceAttached() {
        ClearEventQueue(); // drop queued events before the device list changes
        SystemDeviceConnected();
    }

    private void OnDeviceDetached() {
        ClearEventQueue(); // drop queued events before the device list changes
        SystemDeviceDisconnected();
    }

    /// <summary>
    /// Every dropped event is returned to the pool so pooled instances are reused.
    /// </summary>
    private void ClearEventQueue() {
        lock(eventQueueLock) {
            while(eventQueue.Count > 0) {
                PendingInputEvent.Release(eventQueue.Dequeue());
            }
        }
    }

    /// <summary>
    /// Called when the application gains or loses input focus
    /// </summary>
    /// <param name="hasFocus"></param>
    private void OnApplicationFocusChanged(bool hasFocus) {
        // The queue is cleared only when focus is lost, background running is off and joystick
        // input is not allowed; gaining focus returns at once.
        if(hasFocus || ReInput.applicationRunInBackground || ReInput.IsInputAllowed(ControllerType.Joystick)) return;
        // ClearEventQueue takes the same lock again; C# locks are re-entrant for the owning
        // thread, so the nested lock does not block.
        lock(eventQueueLock) {
            // Application is losing focus and we're not allowed to process input - must remove all input
            ClearEventQueue();
        }
    }

    #endregion

    #endregion

    #region Private Classes

    // Holds information about each joystick
    private class JoystickDevice : IDisposable, IInputManagerJoystick, IInputManagerJoystickPublic {
        #region Constants
        /// <summary>
        /// Used by ShouldWake: a change from 0.50 to 0.505 (0.005) does not wake, 0.50 to 0.52
        /// (0.02) does.
        /// </summary>
        private const float WakeThreshold = 0.01f; // the minimum value to assume an axis has changed in order to wake from system sleep
        #endregion

        #region Private Vars
        // The unique ID assigned to each joystick in Rewired for indexing the Joystick collection
        private int rewiredIdValue;
        // The ID the input manager uses to identify this device.
        private int inputManagerIdValue;
        // System ID reported by the device.
        private int systemIdValue;
        #endregion

        #region Public Vars

        /// <summary>
        /// Position in the monitor's device list when this object was built; AssignJoystickIds
        /// sorts on it first.
        /// </summary>
        public readonly int hardwareIndex;
        public Guid controllerGuid;
        public string controllerName;
        /// <summary>
        /// The device this object reads; it is also the key for matching across refreshes and for
        /// routing queued events.
        /// </summary>
        public readonly HidJoystick source;
        /// <summary>
        /// Number of element collections of a Generic device; 0 for other kinds, which then have no
        /// StickState.
        /// </summary>
        public readonly int stickCount;
        /// <summary>
        /// Starts as the device's axis count and is replaced by the hardware map's count, so it
        /// counts mapped axes; hardwareAxisCount keeps the device value.
        /// </summary>
        public int axisCount;
        public int buttonCount;
        public readonly int hardwareAxisCount;
        public readonly int hardwareButtonCount;
        public readonly int hardwareHatCount;
        /// <summary>
        /// Raw per-axis values of a Detailed device; empty for Generic devices, which keep their
        /// values in sticks.
        /// </summary>
        public readonly float[] rawAxisValues;
        public readonly int[] hatValues;
        /// <summary>
        /// One state per hardware button, filled by queued events or by ReadDetailedState.
        /// </summary>
        public readonly ButtonState[] buttonStates;
        public readonly StickState[] sticks;
        /// <summary>
        /// One value per mapped button, recomputed from the hardware map on every Update and handed
        /// out by FillData.
        /// </summary>
        public readonly SimpleButtonState[] pressureButtons;
        /// <summary>
        /// One value per mapped axis in the range -1 to 1 for OSX maps, recomputed on every Update.
        /// </summary>
        public readonly float[] axisValues;
        /// <summary>
        /// Set to true the first time a mapped axis reads non-zero and never reset, except when
        /// copied in from a matched old joystick.
        /// </summary>
        private readonly bool[] axisHasBeenActive; // record first time axes were used
        private HardwareJoystickMap_InputManager hardwareMap; // hardware map of this device
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap; // method to get default hardware joystick map
        private readonly Action wakeSystem; // wake system from sleep action
        /// <summary>
        /// True when the hardware map has no controller guid; only then does
        /// CreateUnknownControllerHats return hats.
        /// </summary>
        private bool usesUnknownControllerHats;
        /// <summary>
        /// Turns true on the first non-zero mapped axis or pressed mapped button and then stays
        /// true; FillData passes it on once.
        /// </summary>
        private bool hasReceivedInput;
        /// <summary>
        /// Frame of the last wake call, so axes and buttons together wake the system at most once
        /// per frame.
        /// </summary>
        private uint lastWakeFrame;
        private bool isDisposed;
        #endregion

        #region Public Properties

        // The rewiredId assigned to the joystick by the Joystick class. Used to reference a joystick.
        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdValue; }
            set { rewiredIdValue = value; }
        }
        // The unique id value assigned by the input manager. Used to identify a Rewired device in the input manager.
        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return inputManagerIdValue; }
            set { inputManagerIdValue = value; }
        }

        [CustomObfuscation(rename = false)]
        public string name { get { return (controllerName == "Unknown Controller") ? source.ProductName : controllerName; } }

        [CustomObfuscation(rename = false)]
        public long? systemId { get { return (long?)systemIdValue; } }
        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }
        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return !IsUsable ? Guid.Empty : source.InstanceGuid; } }
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }
        [CustomObfuscation(rename = false)]
        public Controller.Extension extension { get { return !IsUsable ? null : source.Extension; } }

        /// <summary>
        /// Does nothing when the device is unusable or has no vibration; note the source takes
        /// motorIndex before amount.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
            if(!IsUsable) return;
            if(source != null) {
                if(!source.HasVibration) return;
                source.SetVibration(motorIndex, amount, false);
            }
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
            if(!IsUsable) return;
            if(source != null) {
                if(!source.HasVibration) return;
                source.StopVibration();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The construction order matters. Device element counts are stored first because
        /// InitializeHardwareMap reads them through FillBridgedInfo; the map then replaces
        /// axisCount and buttonCount; the pressure buttons need the map's button list; and
        /// calibration runs last because it writes into the sticks. Ids start at -1 so
        /// AssignJoystickIds treats the device as unassigned.
        /// </summary>
        public JoystickDevice(HidJoystick joystick, int hardwareIndex, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Action wakeSystemDelegate) {
            // Rewired data
            source = joystick;
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            wakeSystem = wakeSystemDelegate;
            // Only a Generic device is cast to GenericJoystickFactory; other kinds get no sticks.
            stickCount = joystick.Kind == JoystickKind.Generic ? (joystick as GenericJoystickFactory).CollectionCount : 0;

            // Stored hardware info
            axisCount = joystick.AxisCount;
            buttonCount = joystick.ButtonCount;
            // Taken before InitializeHardwareMap overwrites axisCount and buttonCount, so these
            // keep the device's own counts.
            hardwareAxisCount = axisCount; // copy in case reference gets overwritten
            hardwareButtonCount = buttonCount;
            hardwareHatCount = joystick.HatCount;
            inputManagerIdValue = -1;
            rewiredIdValue = -1;
            systemIdValue = joystick.SystemId;
            this.hardwareIndex = hardwareIndex;

            // Hardware map
            InitializeHardwareMap();
            // Both values come from the hardware map, so this line needs InitializeHardwareMap to
            // have returned a map.
            controllerGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerName = hardwareMap.controllerName;
            usesUnknownControllerHats = controllerGuid == Guid.Empty;

            sticks = new StickState[stickCount];
            // Only the Generic and Detailed kinds are handled; for any other kind rawAxisValues
            // and hatValues stay null.
            switch(joystick.Kind) {
                case JoystickKind.Generic:
                    for(int i = 0; i < stickCount; i++) {
                        sticks[i] = new StickState((joystick as GenericJoystickFactory).GetCollection(i));
                    }
                    rawAxisValues = new float[0];
                    hatValues = new int[0];
                    ArrayTools.Fill<float>(rawAxisValues, -1f);
                    break;
                case JoystickKind.Detailed:
                    rawAxisValues = new float[hardwareAxisCount];
                    hatValues = new int[hardwareHatCount];
                    break;
            }

            // Setup storage
            buttonStates = CreateButtonStates(hardwareButtonCount); // create buttons
            pressureButtons = CreatePressureButtons(buttonCount);
            axisValues = new float[axisCount]; // create storage for axes
            axisHasBeenActive = new bool[axisCount]; // record first time axes were used

            ApplyAxisCalibration();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A disposed joystick or a disconnected source stops every read, write and event path that
        /// checks this.
        /// </summary>
        public bool IsUsable { get { return !isDisposed && source != null && source.IsConnected; } }

        /// <summary>
        /// Scores 2 when both share a rewiredId or their sources match, else 0. An unusable
        /// joystick always scores 0, so it never passes on state.
        /// </summary>
        public int GetMatchScore(JoystickDevice other, bool strict) {
            if(!IsUsable) return 0;
            if(other.rewiredIdValue == rewiredIdValue || other.source.Matches(source, strict)) return 2;
            return 0;
        }

        // Applies a buffered element value to a stick
        public void ApplyStickInput(StickComponent component, int stickIndex, int elementIndex, int value, double timestamp) {
            if(!IsUsable) return;
            if(stickIndex < 0 || stickIndex >= stickCount) throw new ArgumentOutOfRangeException("stickIndex");
            StickState stick = sticks[stickIndex];
            switch(component) {
                case StickComponent.XAxis:
                    if(!stick.hasXAxis) throw new Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                    stick.xAxisValue = new TimedAxisValue(value, timestamp);
                    break;
                case StickComponent.YAxis:
                    if(!stick.hasYAxis) throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    stick.yAxisValue = new TimedAxisValue(value, timestamp);
                    break;
                case StickComponent.OtherAxis:
                    stick.SetAxisValue(elementIndex, value, timestamp);
                    break;
                case StickComponent.Hat:
                    stick.SetHatValue(elementIndex, value, timestamp);
                    break;
                case StickComponent.Button:
                    SetButtonValue(elementIndex, value, timestamp);
                    break;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Passing true stores the value in the button's update-loop set with its timestamp, unlike
        /// ReadDetailedState, which writes only the current loop.
        /// </summary>
        private void SetButtonValue(int buttonIndex, int value, double timestamp) {
            if(!IsUsable) return;
            if(buttonIndex < 0 || buttonIndex >= hardwareButtonCount) throw new ArgumentOutOfRangeException("hardwareButtonIndex");
            buttonStates[buttonIndex].SetValue(value, timestamp, true);
        }

        // Copies the state of all axes and buttons from one joystick to another
        public void CopyStateFrom(JoystickDevice a) {
            if(!IsUsable) return;
            if(a == null) return;
            inputManagerIdValue = a.inputManagerIdValue;
            rewiredIdValue = a.rewiredIdValue;
            for(int i = 0; i < MathTools.Min(rawAxisValues.Length, a.rawAxisValues.Length); i++) {
                rawAxisValues[i] = a.rawAxisValues[i];
            }
            for(int i = 0; i < MathTools.Min(hatValues.Length, a.hatValues.Length); i++) {
                hatValues[i] = a.hatValues[i];
            }
            for(int i = 0; i < MathTools.Min(axisHasBeenActive.Length, a.axisHasBeenActive.Length); i++) {
                axisHasBeenActive[i] = a.axisHasBeenActive[i];
            }
            hasReceivedInput = a.hasReceivedInput;
            for(int i = 0; i < MathTools.Min(buttonStates.Length, a.buttonStates.Length); i++) {
                buttonStates[i].CopyFrom(a.buttonStates[i]);
            }
            for(int i = 0; i < MathTools.Min(sticks.Length, a.sticks.Length); i++) {
                sticks[i].CopyFrom(a.sticks[i]);
            }
            for(int i = 0; i < MathTools.Min(pressureButtons.Length, a.pressureButtons.Length); i++) {
                pressureButtons[i].CopyFrom(a.pressureButtons[i]);
            }
            for(int i = 0; i < MathTools.Min(axisValues.Length, a.axisValues.Length); i++) {
                axisValues[i] = a.axisValues[i];
            }
        }

        // Sets the update loop of the buttons
        public void SetButtonUpdateLoop(UpdateLoopType a) {
            if(!IsUsable) return;
            for(int i = 0; i < hardwareButtonCount; i++) {
                if(buttonStates[i] == null) continue;
                buttonStates[i].SetUpdateLoop(a);
            }
        }

        // Updates the state of the joystick. Call this after polling all joysticks.
        [CustomObfuscation(rename = false)]
        public void Update() {
            if(!IsUsable) return;
            source.Update();
            if(source.Kind == JoystickKind.Detailed) ReadDetailedState();
            UpdateAxes();
            UpdateButtons();
        }

        /// <summary>
        /// The source is told the update finished before the per-frame button flags are cleared.
        /// </summary>
        public void FinishFrame() {
            if(!IsUsable) return;
            source.UpdateFinished();
            for(int i = 0; i < hardwareButtonCount; i++) {
                if(buttonStates[i] == null) continue;
                buttonStates[i].ClearWasTrueThisFrame();
            }
        }

        /// <summary>
        /// Unlike FinishFrame this clears the flag in every loop of each button and runs even when
        /// the device is unusable.
        /// </summary>
        public void ClearPressedThisFrame() {
            for(int i = 0; i < hardwareButtonCount; i++) {
                if(buttonStates[i] == null) continue;
                buttonStates[i].ClearAllWasTrueThisFrame();
            }
        }

        // Fills a data object with current controller state data
        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            if(!IsUsable) return;
            if(axisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
            if(buttonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");
            for(int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = axisValues[i];
                dataUpdater.axisHasBeenPressedOSXLinux[i] = axisHasBeenActive[i];
            }
            for(int i = 0; i < buttonCount; i++) {
                if(pressureButtons[i].isPressureSensitive) {
                    dataUpdater.buttonPressureValues[i] = pressureButtons[i].PressureValue;
                    continue;
                }
                dataUpdater.buttonValues[i] = pressureButtons[i].PressureValue > 0.0f;
            }
            // hasReceivedInput is only ever set to true here, so a data object that already has it
            // keeps it.
            if(!hasReceivedInput || dataUpdater.hasReceivedInput) return;
            dataUpdater.hasReceivedInput = true;
        }

        // Creates and returns BridgedControllerHWInfo object
        public BridgedControllerHWInfo CreateHardwareInfo() {
            if(!IsUsable) return null;
            BridgedControllerHWInfo data = new BridgedControllerHWInfo();
            FillBridgedInfo(data);
            return data;
        }

        // Creates and returns BridgedController object
        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            if(!IsUsable) return null;
            BridgedController data = new BridgedController();
            FillBridgedInfo(data);
            return data;
        }

        // Creates and returns a ControllerDisconnectedEventArgs
        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// For each axis in the hardware map, computes a value, checks whether the change should
        /// wake the system, stores it and records first activity. OSX maps read from sticks and
        /// buttons; InternalDriver maps read raw Detailed values. A map with more axes than
        /// axisCount throws, and any other platform throws ArgumentNullException.
        /// </summary>
        private void UpdateAxes() {
            float f; // axis value
            if(axisCount <= 0) return; // The hardware map disallows axes or we haven't found any axes yet

            InputPlatform platform = hardwareMap.map.platform;
            if(platform == InputPlatform.OSX) {
                HardwareJoystickMap.Platform_OSX_Base.Axis[] axesA = ((HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
                if(axesA == null) return;
                for(int i = 0; i < axesA.Length; i++) {
                    if(i >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    f = GetAxisValue(axesA[i]);
                    // Checked against the previous stored value before it is overwritten, so the
                    // wake test sees the change between frames.
                    if(lastWakeFrame != ReInput.absFrame && ShouldWake(axisValues[i], f)) {
                        if(wakeSystem != null) wakeSystem();
                        lastWakeFrame = ReInput.absFrame;
                    }
                    axisValues[i] = f;
                    if(f != 0.0f && !axisHasBeenActive[i]) axisHasBeenActive[i] = true;
                    if(!hasReceivedInput && f != 0.0f) hasReceivedInput = true;
                }
                return;
            } else if(platform == InputPlatform.InternalDriver) {
                HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] axesB = ((HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Axes_orig;
                if(axesB == null) return;
                for(int i = 0; i < axesB.Length; i++) {
                    if(i >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    f = GetInternalAxisValue(axesB[i]);
                    if(lastWakeFrame != ReInput.absFrame && ShouldWake(axisValues[i], f)) {
                        if(wakeSystem != null) wakeSystem();
                        lastWakeFrame = ReInput.absFrame;
                    }
                    axisValues[i] = f;
                    if(f != 0.0f && !axisHasBeenActive[i]) axisHasBeenActive[i] = true;
                    if(!hasReceivedInput && f != 0.0f) hasReceivedInput = true;
                }
                return;
            }
            throw new ArgumentNullException();
        }

        /// <summary>
        /// Same pattern as UpdateAxes for buttons, except a wake is triggered when the pressed
        /// state flips, that is when a value crosses 0, not by a threshold.
        /// </summary>
        private void UpdateButtons() {
            if(buttonCount <= 0) return; // The hardware map disallows buttons or we haven't found any buttons yet

            InputPlatform platform = hardwareMap.map.platform;
            if(platform == InputPlatform.OSX) {
                HardwareJoystickMap.Platform_OSX_Base.Button[] buttonsA; // hardware info
                float f; // button value
                buttonsA = ((HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Buttons_orig;
                if(buttonsA == null) return;
                for(int i = 0; i < buttonsA.Length; i++) {
                    if(i >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    f = GetButtonValue(buttonsA[i]);
                    if(lastWakeFrame != ReInput.absFrame && (pressureButtons[i].PressureValue > 0.0f) != (f > 0.0f)) {
                        if(wakeSystem != null) wakeSystem();
                        lastWakeFrame = ReInput.absFrame;
                    }
                    pressureButtons[i].PressureValue = f;
                    if(hasReceivedInput) continue; // already received input
                    if(pressureButtons[i].PressureValue > 0.0f) hasReceivedInput = true;
                }
                return;
            } else if(platform == InputPlatform.InternalDriver) {
                HardwareJoystickMap.Platform_InternalDriver_Base.Button[] buttonsB;
                float f;
                buttonsB = ((HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Buttons_orig;
                if(buttonsB == null) return;
                for(int i = 0; i < buttonsB.Length; i++) {
                    if(i >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    f = IsInternalButtonPressed(buttonsB[i]) ? 1.0f : 0.0f;
                    if(lastWakeFrame != ReInput.absFrame && (pressureButtons[i].PressureValue > 0.0f) != (f > 0.0f)) {
                        if(wakeSystem != null) wakeSystem();
                        lastWakeFrame = ReInput.absFrame;
                    }
                    pressureButtons[i].PressureValue = f;
                    if(hasReceivedInput) continue;
                    if(pressureButtons[i].PressureValue > 0.0f) hasReceivedInput = true;
                }
                return;
            }
            throw new ArgumentNullException();
        }

        /// <summary>
        /// Converts one OSX axis mapping into a value. An axis source reads a stick axis; a button
        /// source gives its pressure, negated for a negative contribution; a hat source turns the
        /// hat angle into -1, 0 or 1, dropped when it lies outside the mapped range. Only the hat
        /// branch reaches the invert step after the switch; the other branches return inside it.
        /// </summary>
        private float GetAxisValue(HardwareJoystickMap.Platform_OSX_Base.Axis a) {
            float f;
            StickState b;
            int c;
            int j;
            int k;
            if(a == null) return 0f;
            switch(a.sourceType) {
                case HardwareElementSourceTypeWithHat.Axis:
                    if(a.sourceAxis == OSXAxis.None) return 0f;
                    b = GetStick(a.sourceStick);
                    if(b == null) return 0f;
                    return GetStickAxisValue(b, a.sourceAxis, a.sourceOtherAxis);
                case HardwareElementSourceTypeWithHat.Button:
                    c = a.sourceButton;
                    if(c < 0 || c >= hardwareButtonCount) return 0f;
                    // Button indices of 128 and above are treated as no value, as are indices past
                    // the hardware buttons.
                    if(c >= 128) return 0f;
                    f = buttonStates[c].PressureValue;
                    if(MathTools.Approximately(f, 0f)) return 0f;
                    if(a.buttonAxisContribution == Pole.Negative) f *= -1f;
                    return f;
                case HardwareElementSourceTypeWithHat.PovHat:
                    b = GetStick(a.sourceStick);
                    if(b == null) return 0f;
                    j = a.sourceHat;
                    // At most four hats per stick are read, whatever the stick reports.
                    if(j < 0 || j >= b.hatCount || j >= 4) return 0f;
                    k = b.hats[j].Value;
                    if(k < 0) return 0f;
                    if(a.sourceHatDirection == AxisDirection.Horizontal) {
                        f = HatToAxisValue(k, AxisDirection.Horizontal);
                    } else {
                        f = HatToAxisValue(k, AxisDirection.Vertical);
                    }
                    if(a.sourceHatRange == AxisRange.Positive && f < 0f) return 0f;
                    if(a.sourceHatRange == AxisRange.Negative && f > 0f) return 0f;
                    break;
                default:
                    return 0f;
            }

            if(a.invert) f *= -1f;
            return f;
        }

        /// <summary>
        /// X and Y read the stick's own axes; Z reads the other axis at index f, which must be
        /// below the stick's axis count and below 14, or the value is 0.
        /// </summary>
        private float GetStickAxisValue(StickState a, OSXAxis b, int f) {
            if(a == null) return 0f;
            switch(b) {
                case OSXAxis.X:
                    return NormalizeAxisValue(a.xAxisValue.Value);
                case OSXAxis.Y:
                    return NormalizeAxisValue(a.yAxisValue.Value);
                case OSXAxis.Z:
                    if(f < 0) return 0f;
                    if(f < a.axisCount && f < 14) return NormalizeAxisValue(a.axes[f].Value);
                    return 0f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Converts one OSX button mapping into a value between 0 and 1. A button source may be
        /// blocked by other pressed buttons, may need several pressed together, or reads one
        /// button's pressure. An axis source counts as pressed beyond its dead zone on the mapped
        /// side. A hat source tests one of eight directions.
        /// </summary>
        private float GetButtonValue(HardwareJoystickMap.Platform_OSX_Base.Button a) {
            bool q; // all buttons pressed
            StickState pollStickA;
            int i; // button index
            int j; // hat index
            int k;
            float f;
            if(a == null) return 0f;
            switch(a.sourceType) {
                case HardwareElementSourceTypeWithHat.Button:
                    if(a.ignoreIfButtonsActive) {
                        // Any listed button held down suppresses this mapping, even if the source
                        // button is pressed.
                        for(i = 0; i < a.ignoreIfButtonsActiveButtons.Length; i++) {
                            if(buttonStates[a.ignoreIfButtonsActiveButtons[i]].IsPressed) return 0f;
                        }
                    }
                    if(a.requireMultipleButtons) {
                        q = false;
                        // Returns 0 as soon as one required button is up; an empty list also gives
                        // 0, because q stays false.
                        for(i = 0; i < a.requiredButtons.Length; i++) {
                            if(buttonStates[a.requiredButtons[i]].IsPressed) q = true;
                            else return 0f;
                        }
                        if(q) return 1f;
                        return 0f;
                    }
                    // single button
                    i = a.sourceButton;
                    if(i < 0 || i >= hardwareButtonCount) return 0f;
                    if(i >= 128) return 0f;
                    return buttonStates[i].PressureValue;
                case HardwareElementSourceTypeWithHat.Axis:
                    // an axis acting like a button
                    if(a.sourceAxis == OSXAxis.None) return 0f;
                    pollStickA = GetStick(a.sourceStick);
                    if(pollStickA == null) return 0f;
                    f = GetStickAxisValue(pollStickA, a.sourceAxis, a.sourceOtherAxis);
                    // A value exactly at the dead zone is still off, e.g. dead zone 0.2 and value
                    // 0.2 give 0.
                    if(MathTools.Abs(f) <= a.axisDeadZone) return 0f;
                    if(a.sourceAxisPole == Pole.Positive) {
                        if(f < 0.0f) return 0f;
                    } else {
                        if(f > 0.0f) return 0f;
                    }
                    return 1f;
                case HardwareElementSourceTypeWithHat.PovHat:
                    pollStickA = GetStick(a.sourceStick);
                    if(pollStickA == null) return 0f;
                    j = a.sourceHat; // get the hat index
                    if(j < 0 || j >= pollStickA.hatCount || j >= 4) return 0f;
                    k = pollStickA.hats[j].Value;
                    switch(a.sourceHatDirection) {
                        // Directions are numbered clockwise from Up in steps of 45 degrees, 0 to
                        // 7, matching the 4500-centidegree step in GetHatDirectionValue.
                        case HatDirection.Up: return GetHatDirectionValue(k, 0, a.sourceHatType);
                        case HatDirection.UpRight: return GetHatDirectionValue(k, 1, a.sourceHatType);
                        case HatDirection.Right: return GetHatDirectionValue(k, 2, a.sourceHatType);
                        case HatDirection.DownRight: return GetHatDirectionValue(k, 3, a.sourceHatType);
                        case HatDirection.Down: return GetHatDirectionValue(k, 4, a.sourceHatType);
                        case HatDirection.DownLeft: return GetHatDirectionValue(k, 5, a.sourceHatType);
                        case HatDirection.Left: return GetHatDirectionValue(k, 6, a.sourceHatType);
                        case HatDirection.UpLeft: return GetHatDirectionValue(k, 7, a.sourceHatType);
                        default: return 0f;
                    }
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// a is the hat angle in centidegrees clockwise from up, -1 when centered, and b the
        /// direction 0 to 7. An 8-way hat counts direction b as pressed within 90 degrees either
        /// side, exclusive; Right (b 2, 9000) accepts 4500 but not 0 or 18000. Emulate4Way needs
        /// the exact angle and then a 45 degree window. Up wraps angles above the limit, e.g. 31500
        /// becomes -4500, which lies in Up's window.
        /// </summary>
        private float GetHatDirectionValue(int a, int b, HatType f) {
            if(a < 0) return 0.0f; // centered
            // For an unknown controller the shared helper decides whether this direction is used
            // and may change the hat type through f.
            if(hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(b, ref f)) return 0.0f; // The emulated value is not used for this hat
            int g = 4500; // centidegrees per direction
            int h = g * b;
            if(f == HatType.Emulate4Way && a != h) return 0.0f; // this value does not match the direction
            int i, j; // limits for detecting the direction
            if(f == HatType.Emulate4Way) {
                i = 31500; // centidegrees
                j = 4500; // centidegrees
            } else {
                i = 27000; // centidegrees
                j = 9000; // centidegrees
            }
            if(b == 0 && a > i) a -= 36000; // wrap values for Up button
            if(a < h + j && a > h - j) return 1.0f; // within range
            return 0.0f;
        }

        /// <summary>
        /// Vertical gives 1 for angles below 9000 or above 27000, -1 between them, 0 at exactly
        /// 9000 or 27000; e.g. 4500 gives 1 and 13500 gives -1. Horizontal gives 1 for 0 &lt; a
        /// &lt; 18000, -1 above 18000, and 0 at exactly 0 or 18000.
        /// </summary>
        private float HatToAxisValue(int a, AxisDirection b) {
            // hat value is in centidegrees and starts at the top
            if(a < 0) return 0f; // centered
            if(b == AxisDirection.Vertical) {
                if(a > 27000 || a < 9000) return 1f;
                if(a < 27000 && a > 9000) return -1f;
                return 0f;
            }
            if(a > 0 && a < 18000) return 1f;
            if(a > 18000) return -1f;
            return 0f;
        }

        /// <summary>
        /// Scales a raw value by 65536 and clamps to -1..1; e.g. 32768 gives 0.5 and -98304 gives
        /// -1.5, clamped to -1.
        /// </summary>
        private float NormalizeAxisValue(int a) {
            if(a == 0) return 0f;
            return MathTools.Clamp((MathTools.Abs(a) / 65536.0f) * MathTools.Sign(a), -1.0f, 1.0f);
        }

        /// <summary>
        /// Indices past the stick count, or of 4 and above, give null, which callers read as value
        /// 0.
        /// </summary>
        private StickState GetStick(int a) {
            if(a < 0 || a >= stickCount || a >= 4) return null;
            return sticks[a];
        }

        private ButtonState[] CreateButtonStates(int a) {
            ButtonState[] buttonsA = new ButtonState[a];
            for(int i = 0; i < a; i++) {
                // Each hardware button learns from the source whether it reports pressure.
                buttonsA[i] = new ButtonState(source.IsButtonPressureSensitive(i));
            }
            return buttonsA;
        }

        /// <summary>
        /// A mapped button is pressure-sensitive only when the map is an OSX map and the button
        /// maps to one in-range hardware button that reports pressure; combined, axis and hat
        /// sources are plain. The loop reads Buttons_orig[i] for every i below a, so the map's
        /// button list must be at least that long.
        /// </summary>
        private SimpleButtonState[] CreatePressureButtons(int a) {
            HardwareJoystickMap.Platform_OSX_Base b = hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base;
            SimpleButtonState[] c = new SimpleButtonState[a];
            if(b == null) { for(int i = 0; i < a; i++) { c[i] = new SimpleButtonState(false); } return c; }
            bool isPressureSensitive;
            for(int i = 0; i < a; i++) {
                HardwareJoystickMap.Platform_OSX_Base.Button buttonB = b.Buttons_orig[i];
                if(buttonB == null || buttonB.sourceType != HardwareElementSourceTypeWithHat.Button || buttonB.requireMultipleButtons || buttonB.sourceButton < 0 || buttonB.sourceButton >= hardwareButtonCount) {
                    isPressureSensitive = false;
                } else {
                    isPressureSensitive = source.IsButtonPressureSensitive(buttonB.sourceButton);
                }
                c[i] = new SimpleButtonState(isPressureSensitive);
            }
            return c;
        }

        /// <summary>
        /// Seeds each calibrated stick axis with its zero point scaled by 65536, so it reads as
        /// that point until the first event; e.g. axisZero 0.5 is stored as 32768, which
        /// NormalizeAxisValue turns back into 0.5. Only OSX maps are calibrated.
        /// </summary>
        private void ApplyAxisCalibration() {
            double d; // time
            HardwareJoystickMap.Platform_OSX_Base.Axis axis;
            StickState stickE;
            int value;
            if(axisCount <= 0) return;
            if(hardwareMap.map.platform != InputPlatform.OSX) return;
            HardwareJoystickMap.Platform_OSX_Base.Axis[] axesA = ((HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
            if(axesA == null) return;
            for(int i = 0; i < axesA.Length; i++) {
                axis = axesA[i];
                if(axis.sourceType != HardwareElementSourceTypeWithHat.Axis || !axis.calibrateAxis) continue;
                stickE = GetStick(axis.sourceStick);
                if(stickE == null) continue;
                value = (int)(axis.axisZero * 65536.0f);
                d = ReInput.realTime;
                switch(axis.sourceAxis) {
                    case OSXAxis.X:
                        stickE.xAxisValue = new TimedAxisValue(value, d);
                        break;
                    case OSXAxis.Y:
                        stickE.yAxisValue = new TimedAxisValue(value, d);
                        break;
                    case OSXAxis.Z:
                        if(axis.sourceOtherAxis >= 0 && axis.sourceOtherAxis < stickE.axisCount) {
                            stickE.axes[axis.sourceOtherAxis] = new TimedAxisValue(value, d);
                        }
                        break;
                    default: break;
                }
            }
        }

        // Gets the hardware map and the element counts from it
        private void InitializeHardwareMap() {
            // CreateHardwareInfo reads the hardware counts stored by the constructor, which is why
            // those are set before this call. Without a map the error is logged and the device
            // counts remain.
            hardwareMap = getHardwareJoystickMap(CreateHardwareInfo());
            if(hardwareMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            buttonCount = hardwareMap.buttonCount;
        }

        /// <summary>
        /// Copies the source's identity and the device element counts; hardware map lookups and
        /// connect events both start from this description.
        /// </summary>
        private void FillBridgedInfo(BridgedControllerHWInfo a) {
            a.inputManagerSource = source.InputSourceType;
            a.inputSource = a.inputManagerSource;
            a.deviceType = ControlDeviceType.Joystick;
            a.hardwareIdentifier = source.HardwareIdentifier;
            a.hw_productName = source.ProductName;
            a.hw_manufacturer = source.Manufacturer;
            a.hw_serialNumber = source.SerialNumber;
            a.hw_vendorId = source.VendorId;
            a.hw_productId = source.ProductId;
            a.hw_version = (int)source.Version;
            a.hw_supportsVibration = source.HasVibration;
            a.hw_localVibrationMotorCount = source != null ? source.VibrationMotorCount : 0;
            a.hardwareAxisCount = hardwareAxisCount;
            a.hardwareButtonCount = hardwareButtonCount;
            a.hardwareHatCount = hardwareHatCount;
        }

        /// <summary>
        /// Adds the mapped counts, pressure sensitivity for each mapped button and the game-facing
        /// hardware map, and links this object as the controller's source joystick.
        /// </summary>
        private void FillBridgedInfo(BridgedController a) {
            FillBridgedInfo((BridgedControllerHWInfo)a);
            a.unknownControllerHats = CreateUnknownControllerHats();
            a.controllerTypeGuid = controllerGuid;
            a.controllerExtension = extension;
            a.productName = source.ProductName;
            a.isXInputDevice = false; // OS X doesn't support XInput
            a.axisCount = axisCount;
            a.buttonCount = buttonCount;
            a.isButtonPressureSensitive = new bool[buttonCount];
            for(int i = 0; i < buttonCount; i++) {
                a.isButtonPressureSensitive[i] = pressureButtons[i].isPressureSensitive;
            }
            a.sourceJoystick = this;
            a.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            a.instanceName = source.ProductName;
        }

        /// <summary>
        /// Builds 16 hats of 8 consecutive button indices starting at 128: hat 0 uses 128 to 135,
        /// hat 15 uses 248 to 255. Returns null unless the map has no controller guid.
        /// </summary>
        private UnknownControllerHat[] CreateUnknownControllerHats() {
            UnknownControllerHat[] hats;
            int hatBindIndex; // index in buttons list
            int firstButtonIndex; // first hat button index
            int[] buttons;
            if(!usesUnknownControllerHats) return null;

            hats = new UnknownControllerHat[16];

            hatBindIndex = 0;
            while(hatBindIndex < 16) {
                // Compute buttons for each hat
                firstButtonIndex = 128 + (hatBindIndex * 8); // each hat is 8 indices long starting at 128
                buttons = new int[8];
                buttons[0] = firstButtonIndex;
                buttons[1] = firstButtonIndex + 1;
                buttons[2] = firstButtonIndex + 2;
                buttons[3] = firstButtonIndex + 3;
                buttons[4] = firstButtonIndex + 4;
                buttons[5] = firstButtonIndex + 5;
                buttons[6] = firstButtonIndex + 6;
                buttons[7] = firstButtonIndex + 7;
                UnknownControllerHat.HatButtons hbuttons = new UnknownControllerHat.HatButtons(buttons);
                hats[hatBindIndex] = new UnknownControllerHat(hbuttons);
                hatBindIndex++;
            }

            return hats;
        }

        /// <summary>
        /// Copies every raw axis, button and hat of a Detailed device. Buttons are written with
        /// timestamp 0 and only into the current update loop.
        /// </summary>
        private void ReadDetailedState() {
            int i, j, k;
            DetailedJoystick siJoy = source as DetailedJoystick;
            if(siJoy == null) return;
            for(i = 0; i < hardwareAxisCount; i++) {
                rawAxisValues[i] = siJoy.GetAxisValue(i);
            }
            for(j = 0; j < hardwareButtonCount; j++) {
                buttonStates[j].SetValue(siJoy.GetButtonValue(j) ? 1 : 0, 0.0, false);
            }
            for(k = 0; k < hatValues.Length; k++) {
                hatValues[k] = siJoy.GetHatValue(k);
            }
        }

        /// <summary>
        /// Sets one mapped axis from an InternalDriver mapping and marks first input on a non-zero
        /// value; an index at or past axisCount throws.
        /// </summary>
        private void SetAxisFromMap(HardwareJoystickMap.Platform_InternalDriver_Base.Axis a, int b) {
            if(b >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[b] = GetInternalAxisValue(a);
            if(hasReceivedInput || axisValues[b] == 0.0f) return;
            hasReceivedInput = true;
        }

        /// <summary>
        /// Sets one mapped button to 1 or 0 from an InternalDriver mapping; a button index at or
        /// past buttonCount throws.
        /// </summary>
        private void SetButtonFromMap(HardwareJoystickMap.Platform_InternalDriver_Base.Button a, int b) {
            if(b >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            pressureButtons[b].PressureValue = IsInternalButtonPressed(a) ? 1.0f : 0.0f;
            if(hasReceivedInput || pressureButtons[b].PressureValue < 1.0f) return;
            hasReceivedInput = true;
        }

        /// <summary>
        /// Reads an InternalDriver axis mapping; sourceType 1 is a raw axis, 0 a button and 2 a
        /// hat. Raw axis values are returned as read, without scaling. A pressed button gives 1 for
        /// a positive contribution and -1 otherwise; a hat uses the same angle conversion and range
        /// filter as the OSX path, then the invert flag.
        /// </summary>
        private float GetInternalAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis a) {
            HardwareJoystickMap.Platform_Custom.Element element = (HardwareJoystickMap.Platform_Custom.Element)a;
            float f;
            if(element.sourceType == 1) { // axis
                int i = element.sourceAxis;
                if(i < 0 || i >= hardwareAxisCount) return 0f;
                // Raw axes of index 56 and above, and buttons of 256 and above below, read as 0.
                if(i >= 56) return 0f;
                return GetRawAxisValue(i);
            } else if(element.sourceType == 0) { // button
                int i = element.sourceButton;
                if(i < 0 || i >= hardwareButtonCount) return 0f;
                if(i >= 256) return 0f;
                if(!buttonStates[i].IsPressed) return 0f;
                if(((HardwareJoystickMap.Platform_Custom.Axis)a).buttonAxisContribution != Pole.Positive) return -1f;
                return 1f;
            } else if(element.sourceType == 2) { // hat
                int i = a.sourceHat;
                if(i < 0 || i >= hardwareHatCount) return 0f;
                if(i >= 4) return 0f;
                int j = hatValues[i];
                if(j < 0) return 0f;
                if(a.sourceHatDirection == AxisDirection.Horizontal) {
                    f = HatToAxisValue(j, AxisDirection.Horizontal);
                } else {
                    f = HatToAxisValue(j, AxisDirection.Vertical);
                }
                if(a.sourceHatRange == AxisRange.Positive && f < 0.0f) return 0f;
                if(a.sourceHatRange == AxisRange.Negative && f > 0.0f) return 0f;
                if(((HardwareJoystickMap.Platform_Custom.Axis)a).invert) f *= -1f;
                return f;
            }
            return 0f;
        }

        private float GetRawAxisValue(int a) {
            if(a < 0 || a >= hardwareAxisCount) return 0f;
            return rawAxisValues[a];
        }

        /// <summary>
        /// The button counterpart of GetInternalAxisValue: a button is pressed when its hardware
        /// button is down, an axis when its raw value is beyond the dead zone on the mapped pole,
        /// and a hat when its angle falls in the direction window.
        /// </summary>
        private bool IsInternalButtonPressed(HardwareJoystickMap.Platform_InternalDriver_Base.Button a) {
            HardwareJoystickMap.Platform_Custom.Element element = (HardwareJoystickMap.Platform_Custom.Element)a;
            if(element.sourceType == 0) { // button
                int i = element.sourceButton;
                if(i < 0 || i >= hardwareButtonCount) return false;
                if(i >= 256) return false;
                return buttonStates[i].IsPressed;
            } else if(element.sourceType == 1) { // axis
                int i = element.sourceAxis;
                if(i < 0 || i >= hardwareAxisCount) return false;
                if(i >= 56) return false;
                float f = GetRawAxisValue(i);
                if(MathTools.Abs(f) <= element.axisDeadZone) return false;
                if(((HardwareJoystickMap.Platform_Custom.Button)a).sourceAxisPole == Pole.Positive) { if(f < 0.0f) return false; } else { if(f > 0.0f) return false; }
                return true;
            } else if(element.sourceType == 2) { // hat
                int i = a.sourceHat;
                if(i < 0 || i >= hardwareHatCount) return false;
                if(i >= 4) return false;
                int j = hatValues[i];
                switch(a.sourceHatDirection) {
                    case HatDirection.Up: return IsHatDirectionPressed(j, 0, a.sourceHatType);
                    case HatDirection.UpRight: return IsHatDirectionPressed(j, 1, a.sourceHatType);
                    case HatDirection.Right: return IsHatDirectionPressed(j, 2, a.sourceHatType);
                    case HatDirection.DownRight: return IsHatDirectionPressed(j, 3, a.sourceHatType);
                    case HatDirection.Down: return IsHatDirectionPressed(j, 4, a.sourceHatType);
                    case HatDirection.DownLeft: return IsHatDirectionPressed(j, 5, a.sourceHatType);
                    case HatDirection.Left: return IsHatDirectionPressed(j, 6, a.sourceHatType);
                    case HatDirection.UpLeft: return IsHatDirectionPressed(j, 7, a.sourceHatType);
                    default: return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same angle test as GetHatDirectionValue, returning a bool and without the unknown
        /// controller check.
        /// </summary>
        private bool IsHatDirectionPressed(int a, int b, HatType f) {
            if(a < 0) return false;
            int g = 4500;
            int h = g * b;
            if(f == HatType.Emulate4Way && a != h) return false;
            int i, j;
            if(f != HatType.Emulate4Way) { i = 27000; j = 9000; }
            else { i = 31500; j = 4500; }
            if(b == 0 && a > i) a -= 36000;
            if(a < h + j && a > h - j) return true;
            return false;
        }

        /// <summary>
        /// Same angle-to-axis conversion as HatToAxisValue.
        /// </summary>
        private float GetHatAxisValue(int a, AxisDirection b) {
            // hat value is in centidegrees and starts at the top
            if(a < 0) return 0f; // centered
            if(b == AxisDirection.Vertical) {
                if(a > 27000 || a < 9000) return 1f;
                if(a < 27000 && a > 9000) return -1f;
                return 0f;
            }
            if(a > 0 && a < 18000) return 1f;
            if(a > 18000) return -1f;
            return 0f;
        }
        #endregion

        #region Destructors

        ~JoystickDevice() {
            DisposeResources(false);
        }

        public void Dispose() {
            DisposeResources(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the object disposed, which turns IsUsable false and stops all reads and
        /// writes; the source is not released here.
        /// </summary>
        protected virtual void DisposeResources(bool a) {
            if(isDisposed) return;
            isDisposed = true;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Comparison for List.Sort; equal ids compare as 0, so their order after sorting is not
        /// defined.
        /// </summary>
        public static int CompareByInputManagerId(JoystickDevice a, JoystickDevice b) {
            if(a.inputManagerIdValue < b.inputManagerIdValue) return -1;
            if(a.inputManagerIdValue > b.inputManagerIdValue) return 1;
            return 0;
        }

        public static int CompareByHardwareIndex(JoystickDevice a, JoystickDevice b) {
            if(a.hardwareIndex < b.hardwareIndex) return -1;
            if(a.hardwareIndex > b.hardwareIndex) return 1;
            return 0;
        }

        /// <summary>
        /// Compares the size of the change against WakeThreshold, whichever way the value moved.
        /// </summary>
        private static bool ShouldWake(float a, float b) { return MathTools.Abs(b - a) >= WakeThreshold; }

        #endregion

        #region Nested Classes

        /// <summary>
        /// State of one element collection of a Generic device, filled from queued events. axes and
        /// hats stay null when the collection has none, so SetAxisValue and SetHatValue throw on
        /// any index in that case.
        /// </summary>
        public class StickState {
            public readonly bool hasXAxis;
            public readonly bool hasYAxis;
            public readonly int axisCount; // other axes
            public readonly int hatCount;
            public TimedAxisValue xAxisValue;
            public TimedAxisValue yAxisValue;
            public readonly TimedAxisValue[] axes;
            public readonly TimedHatValue[] hats;
            public StickState(HidReportElements stick) {
                hasXAxis = stick.XAxis != null;
                hasYAxis = stick.YAxis != null;
                axisCount = stick.OtherElementCount;
                hatCount = stick.PovElementCount; // POV Hats
                if(axisCount > 0) axes = new TimedAxisValue[axisCount];
                if(hatCount > 0) {
                    hats = new TimedHatValue[hatCount];
                    for(int i = 0; i < hatCount; i++) {
                        // -1 is the centered value that every hat reader treats as no direction.
                        hats[i].Value = -1; // centered
                    }
                }
            }

            public void SetAxisValue(int a, int b, double f) {
                if(a < 0 || a >= axisCount) throw new ArgumentOutOfRangeException("index");
                axes[a].Value = b;
                axes[a].Timestamp = f;
            }
            public void SetHatValue(int a, int b, double f) {
                if(a < 0 || a >= hatCount) throw new ArgumentOutOfRangeException("index");
                hats[a].Value = b;
                hats[a].Timestamp = f;
            }

            /// <summary>
            /// Copies up to the shorter length of each array, and skips an array that is null on
            /// either side.
            /// </summary>
            public void CopyFrom(StickState a) {
                if(a == null) return;
                xAxisValue = a.xAxisValue;
                yAxisValue = a.yAxisValue;
                if(axes != null && a.axes != null) {
                    for(int i = 0; i < MathTools.Min(axes.Length, a.axes.Length); i++) {
                        axes[i] = a.axes[i];
                    }
                }
                if(hats != null && a.hats != null) {
                    for(int i = 0; i < MathTools.Min(hats.Length, a.hats.Length); i++) {
                        hats[i] = a.hats[i];
                    }
                }
            }
        }

        /// <summary>
        /// State of one hardware button. A pressure-sensitive button keeps its scaled pressure; any
        /// other one reports 1 or 0 from the effective value of the current update loop.
        /// </summary>
        public class ButtonState {
            public readonly bool isPressureSensitive;
            private int rawValue;
            public float pressureValue;

            private ButtonLoopSet buttonLoopSet;

            public int RawValue { get { return rawValue; } }

            public float PressureValue {
                get {
                    if(isPressureSensitive) return pressureValue;
                    return buttonLoopSet.Current.effectiveValue[0] ? 1.0f : 0.0f;
                }
            }

            public bool IsPressed { get { return buttonLoopSet.Current.effectiveValue[0]; } }

            public ButtonState(bool isPressureSensitive) {
                this.isPressureSensitive = isPressureSensitive;
                buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, 1);
            }

            /// <summary>
            /// a is the raw value, b the timestamp and f whether to write through the update-loop
            /// set. Pressure is a/65536 clamped to 0..1, e.g. 32768 gives 0.5 and any value at or
            /// below 0 gives released.
            /// </summary>
            public void SetValue(int a, double b, bool f) {
                bool c;
                rawValue = a;
                if(isPressureSensitive) {
                    if(a > 0) {
                        pressureValue = MathTools.Clamp(a / 65536.0f, 0.0f, 1.0f);
                        c = true;
                    } else {
                        pressureValue = 0.0f;
                        c = false;
                    }
                } else {
                    c = a > 0;
                    pressureValue = c ? 1.0f : 0.0f;
                }
                if(f) buttonLoopSet.SetValue(0, c, b);
                else buttonLoopSet.Current.SetValue(0, c);
            }

            /// <summary>
            /// buttonLoopSet is assigned from a, not rebuilt, after the raw and pressure values are
            /// copied.
            /// </summary>
            public void CopyFrom(ButtonState a) {
                if(a == null) return;
                rawValue = a.rawValue;
                pressureValue = a.pressureValue;
                buttonLoopSet = a.buttonLoopSet;
            }

            public void SetUpdateLoop(UpdateLoopType a) {
                buttonLoopSet.SetUpdateLoop(a);
            }

            public void ClearWasTrueThisFrame() {
                buttonLoopSet.Current.ClearWasTrueThisFrame();
            }

            /// <summary>
            /// Clears the flag in every update loop, where ClearWasTrueThisFrame clears only the
            /// current one.
            /// </summary>
            public void ClearAllWasTrueThisFrame() {
                for(int i = 0; i < buttonLoopSet.Count; i++) {
                    buttonLoopSet[i].ClearWasTrueThisFrame();
                }
            }
        }

        // Holds the value of a mapped button
        public class SimpleButtonState {
            /// <summary>
            /// 0 to 1 for pressure-sensitive buttons, otherwise exactly 0 or 1, as set by
            /// UpdateButtons.
            /// </summary>
            public float PressureValue;
            public readonly bool isPressureSensitive; // pressure sensitive?

            #region Constructors

            public SimpleButtonState(bool isPressureSensitive) {
                this.isPressureSensitive = isPressureSensitive;
            }

            #endregion
            #region Public Methods

            public void CopyFrom(SimpleButtonState a) {
                if(a == null) return;
                PressureValue = a.PressureValue;
            }
            #endregion
        }

        public struct TimedAxisValue { // 4-byte int w/ 8-byte double = 16 bytes because of padding
            public int Value;
            public double Timestamp;
            public TimedAxisValue(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }

        public struct TimedHatValue {
            public int Value;
            public double Timestamp;
            public TimedHatValue(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }

        #endregion
    }

    // Keeps a record of known joysticks and their assigned ids
    private class JoystickRegistry {
        /// <summary>
        /// Entries are never removed except when RemoveDuplicates drops an older entry with the
        /// same rewiredId.
        /// </summary>
        public List<JoystickRecord> records;
        public JoystickRegistry() {
            records = new List<JoystickRecord>();
        }

        /// <summary>
        /// Finds the record with the joystick's rewiredId and refreshes all its fields, then
        /// removes other records with that rewiredId; adds a new record if none has it.
        /// </summary>
        public void AddOrUpdateRecord(JoystickDevice a) {
            int i;
            if(a == null) return;
            int itemsInA = records.Count;
            for(i = 0; i < itemsInA; i++) {
                // A true rewiredIdOnly makes this match on rewiredId only, so a device updates its
                // own record even when its details have changed.
                if(!records[i].Matches(a, MatchMode.Strict, true)) continue;
                records[i].rewiredId = a.rewiredId;
                records[i].inputManagerId = a.inputManagerId;
                records[i].stickCount = a.stickCount;
                records[i].hardwareAxisCount = a.hardwareAxisCount;
                records[i].hardwareButtonCount = a.hardwareButtonCount;
                records[i].hardwareHatCount = a.hardwareHatCount;
                records[i].productName = a.source.ProductName;
                records[i].manufacturer = a.source.Manufacturer;
                records[i].serialNumber = a.source.SerialNumber;
                records[i].vendorId = a.source.VendorId;
                records[i].productId = a.source.ProductId;
                records[i].deviceVersion = a.source.Version;
                records[i].deviceFlags = a.source.DeviceFlags;
                records[i].extensionId = a.source.ExtensionId;
                RemoveDuplicates(a.rewiredId, i);
                return;
            }
            // Wasn't recorded yet - just add new one
            AddRecord(a);
        }

        /// <summary>
        /// Appends a record built from the joystick's ids and source details and then removes older
        /// records with the same rewiredId, so the newest one survives.
        /// </summary>
        public void AddRecord(JoystickDevice a) {
            // Create a new hardware id - rewired id link
            JoystickRecord record = new JoystickRecord();
            record.rewiredId = a.rewiredId;
            record.inputManagerId = a.inputManagerId;
            record.stickCount = a.stickCount;
            record.hardwareAxisCount = a.hardwareAxisCount;
            record.hardwareButtonCount = a.hardwareButtonCount;
            record.hardwareHatCount = a.hardwareHatCount;
            record.productName = a.source.ProductName;
            record.manufacturer = a.source.Manufacturer;
            record.serialNumber = a.source.SerialNumber;
            record.vendorId = a.source.VendorId;
            record.productId = a.source.ProductId;
            record.deviceVersion = a.source.Version;
            record.deviceFlags = a.source.DeviceFlags;
            record.extensionId = a.source.ExtensionId;
            records.Add(record);
            RemoveDuplicates(a.rewiredId, records.Count - 1);
        }

        /// <summary>
        /// Matches on rewiredId or device details under b; only non-null joysticks should be passed
        /// because a.source is read.
        /// </summary>
        public bool ContainsMatch(JoystickDevice a, MatchMode b) {
            int itemsInA = records.Count;
            for(int i = 0; i < itemsInA; i++) {
                if(records[i].Matches(a, b, false)) return true;
            }
            return false;
        }

        public JoystickRecord FindMatch(JoystickDevice a, MatchMode b) {
            int itemsInA = records.Count;
            for(int i = 0; i < itemsInA; i++) {
                if(records[i].Matches(a, b, false)) return records[i];
            }
            return null;
        }

        /// <summary>
        /// Walks backwards so RemoveAt at i never shifts an index still to be visited; entries
        /// below keepIndex are removed only after keepIndex has been passed, so the kept record
        /// stays where it is.
        /// </summary>
        private void RemoveDuplicates(int rewiredId, int keepIndex) {
            int i = records.Count - 1;
            while(i >= 0) {
                if(i != keepIndex && records[i].rewiredId == rewiredId) {
                    records.RemoveAt(i); // removes duplicates
                }
                i--;
            }
        }

        // Holds the attributes of a joystick
        public class JoystickRecord {
            public int rewiredId;
            public int inputManagerId;

            public int stickCount;
            public int hardwareAxisCount;
            public int hardwareButtonCount;
            public int hardwareHatCount;
            public string productName;
            public string manufacturer;
            public string serialNumber;
            public int vendorId;
            public int productId;
            public long deviceVersion;
            public long deviceFlags;
            public int extensionId;

            /// <summary>
            /// Beyond rewiredId, both modes need equal element counts, extension id, vendor,
            /// product, version, product name and manufacturer. Strict also needs the serial
            /// number, so two identical devices can be told apart; Relaxed lets a device whose
            /// serial differs still match. Any other mode value never matches.
            /// </summary>
            public bool Matches(JoystickDevice a, MatchMode b, bool rewiredIdOnly) {
                // Equal rewiredId wins regardless of mode. With rewiredIdOnly set, nothing else is
                // compared.
                if(a.rewiredId == rewiredId) return true;
                if(rewiredIdOnly) return false;
                if(stickCount != a.stickCount) return false;
                if(hardwareButtonCount != a.hardwareButtonCount) return false;
                if(hardwareAxisCount != a.hardwareAxisCount) return false;
                if(hardwareHatCount != a.hardwareHatCount) return false;
                if(extensionId != a.source.ExtensionId) return false;

                if(b == MatchMode.Strict) {
                    if(vendorId != a.source.VendorId) return false;
                    if(productId != a.source.ProductId) return false;
                    if(deviceVersion != a.source.Version) return false;
                    if(serialNumber != a.source.SerialNumber) return false;
                    if(productName != a.source.ProductName) return false;
                    if(manufacturer != a.source.Manufacturer) return false;
                    return true;
                }
                else if(b == MatchMode.Relaxed) { // same device or reconnected device - the serial number is not compared
                    if(vendorId != a.source.VendorId) return false;
                    if(productId != a.source.ProductId) return false;
                    if(deviceVersion != a.source.Version) return false;
                    if(productName != a.source.ProductName) return false;
                    if(manufacturer != a.source.Manufacturer) return false;
                    return true;
                }

                return false;
            }
        }

        public enum MatchMode {
            Strict = 0,
            Relaxed = 1,
        }
    }

    // Encapsulates buffered input event data
    private class PendingInputEvent {
        /// <summary>
        /// Number of instances the pool is created with.
        /// </summary>
        private const int PoolSize = 24;
        public HardwareInputSource source;
        public int elementType;
        public int stickIndex;
        public int elementIndex;
        public int value;
        public double timestamp;

        /// <summary>
        /// Shared by all managers in the process; Create takes an instance and Release gives it
        /// back.
        /// </summary>
        private static ObjectPool<PendingInputEvent> pool;
        private static Func<PendingInputEvent> createInstance;

        private PendingInputEvent() { }
        static PendingInputEvent() {
            int size = PoolSize;
            if(createInstance == null) { createInstance = CreateInstance; }
            pool = new ObjectPool<PendingInputEvent>(size, createInstance, null);
        }

        public static PendingInputEvent Create(HardwareInputSource source, int elementType, int stickIndex, int elementIndex, int value, double timestamp) {
            PendingInputEvent pendingEvent = pool.Get();
            pendingEvent.source = source;
            pendingEvent.elementType = elementType;
            pendingEvent.stickIndex = stickIndex;
            pendingEvent.elementIndex = elementIndex;
            pendingEvent.value = value;
            pendingEvent.timestamp = timestamp;
            return pendingEvent;
        }

        public static void Release(PendingInputEvent pendingEvent) {
            if(pendingEvent == null) return;
            pool.Return(pendingEvent);
        }

        private static PendingInputEvent CreateInstance() { return new PendingInputEvent(); }
    }

    /// <summary>
    /// The numeric values must agree with the elementType codes the monitor reports, because
    /// ProcessEventQueue casts between them.
    /// </summary>
    private enum StickComponent {
        XAxis = 0,
        YAxis = 1,
        OtherAxis = 2,
        Hat = 3,
        Button = 4,
    }

    #endregion
}

/*
 * Sorts a device's HID elements into an X axis, a Y axis, other axes and hat switches, accepting
 * only elements whose usage page passes IsAxisOrHatPage. TryAddElement is the single entry point
 * and decides the slot from the element's usage page, usage ID and IsAxis flag. Counts, indexed
 * getters and GetAllElements read the result back, with GetAllElements flattening it in a fixed
 * order. DescribeElements formats the same data as indented debug text.
 */
using System;
using System.Collections.Generic;

internal sealed class HidReportElements {

    /// <summary>
    /// Holds the first Generic Desktop X-axis element; later ones land in _otherAxes.
    /// </summary>
    HidElement _xAxis; // X axis
    HidElement _yAxis; // Y axis
    /// <summary>
    /// Kept in the order elements were added; indexes used by GetOtherElement follow that order.
    /// </summary>
    List<HidElement> _otherAxes = new List<HidElement>(); // other axes
    List<HidElement> _povs = new List<HidElement>(); // hat switches

    public HidReportElements() {
        _xAxis = null;
        _yAxis = null;
    }

    ~HidReportElements() {
        ClearElements();
    }

    public void ClearElements() {
        _xAxis = null;
        _yAxis = null;
        _otherAxes = null;
        _povs = null;
    }

    // Returns true if the element was added to one of the lists, false if not
    public bool TryAddElement(HidElement element) {
        // The element must not be null, as its usage is read at once.
        HidUsage usage = element.Usage;
        ushort page = usage.UsagePage;
        // Elements whose usage page fails the axis-or-hat page test are rejected here, before any
        // axis or hat check.
        if(!HidUsageClassifier.IsAxisOrHatPage(page)) return false;
        ushort usageId = usage.UsageId;
        bool added = false;
        // Only axis elements are sorted as axes; the hat-switch test below is reached only for
        // the others.
        if(element.IsAxis) {
            if(page == HidUsageClassifier.GenericDesktopPage) {

                // X
                if(usageId == (ushort)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.XAxis) { // X
                    // First match wins. With two X-axis elements, the first becomes _xAxis and the
                    // second leaves added false and falls through to _otherAxes.
                    if(_xAxis == null) {
                        _xAxis = element;
                        added = true;
                    }
                }

                // Y
                else if(usageId == (ushort)HidUsageClassifier.GenericDesktop.GenericDesktopUsage.YAxis) { // Y
                    if(_yAxis == null) {
                        _yAxis = element;
                        added = true;
                    }
                }

                // Other axes
                if(!added) {
                    // Reached for Generic Desktop axes that are neither X nor Y, and for duplicate
                    // X or Y axes.
                    _otherAxes.Add(element);
                    added = true;
                }
            } else { // all other axes
                // Axes on any page other than Generic Desktop never fill the X or Y slot.
                _otherAxes.Add(element);
                added = true;
            }
        }

        // Hat Switch
        else if(HidUsageClassifier.IsHatSwitch(page, usageId)) {
            _povs.Add(element);
            added = true;
        }
        // False only when the page passed the first test but the element is neither an axis nor a
        // hat switch.
        return added;
    }

    public List<HidElement> GetAllElements() {
        // A new list is built on each call in the order X, Y, other axes, then hats, so callers
        // may change it freely.
        List<HidElement> axes = new List<HidElement>();
        if(_xAxis != null) axes.Add(_xAxis);
        if(_yAxis != null) axes.Add(_yAxis);
        for(int i = 0; i < _otherAxes.Count; i++) axes.Add(_otherAxes[i]);
        for(int i = 0; i < _povs.Count; i++) axes.Add(_povs[i]);
        return axes;
    }

    public HidElement XAxis { get { return _xAxis; } }
    public HidElement YAxis { get { return _yAxis; } }
    public int OtherElementCount { get { return _otherAxes.Count; } }
    /// <summary>
    /// The index is not checked here; an out-of-range value makes the list throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public HidElement GetOtherElement(int index) { return _otherAxes[index]; }
    /// <summary>
    /// Counts axes only, not hats. Example: X present, Y absent and three other axes gives 3 + 1 +
    /// 0 = 4.
    /// </summary>
    public int AxisCount { get { return _otherAxes.Count + (_xAxis != null ? 1 : 0) + (_yAxis != null ? 1 : 0); } }
    public int PovElementCount { get { return _povs.Count; } }
    public HidElement GetPovElement(int index) { return _povs[index]; }
    public bool HasElements {
        get {
            if(_xAxis != null) return true;
            if(_yAxis != null) return true;
            if(_otherAxes.Count > 0) return true;
            if(_povs.Count > 0) return true;
            return false;
        }
    }

    public string DescribeElements() {
        // Returns an empty string when nothing is stored. Each entry prints page and usage in
        // decimal and hex, so a usage of 48 appears as "48 (0x30)".
        String result = "";
        if(_xAxis != null) {
            result += "    X Axis:\n        usagePage = " + _xAxis.Usage.UsagePage + " (0x" + _xAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + _xAxis.Usage.UsageId + " (0x" + _xAxis.Usage.UsageId.ToString("x") + ")\n";
        }
        if(_yAxis != null) {
            result += "    Y Axis:\n        usagePage = " + _yAxis.Usage.UsagePage + " (0x" + _yAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + _yAxis.Usage.UsageId + " (0x" + _yAxis.Usage.UsageId.ToString("x") + ")\n";
        }
        for(int i = 0; i < _otherAxes.Count; i++) {
            HidElement elem = _otherAxes[i];
            // Null entries are skipped, but i still advances, so the printed numbers match list
            // positions.
            if(elem == null) continue;
            result += "    Other Axis " + i + ":\n        usagePage = " + elem.Usage.UsagePage + " (0x" + elem.Usage.UsagePage.ToString("x") + ")\n        usage = " + elem.Usage.UsageId + " (0x" + elem.Usage.UsageId.ToString("x") + ")\n";
        }
        for(int i = 0; i < _povs.Count; i++) {
            HidElement elem = _povs[i];
            if(elem == null) continue;
            result += "    POV " + i + ":\n        usagePage = " + elem.Usage.UsagePage + " (0x" + elem.Usage.UsagePage.ToString("x") + ")\n        usage = " + elem.Usage.UsageId + " (0x" + elem.Usage.UsageId.ToString("x") + ")\n";
        }
        return result;
    }
}

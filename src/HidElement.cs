/*
 * Wraps one HID element's property dictionary, exposing its usage, cookie, flags and limits
 * through typed properties that read keys from that dictionary. The constructor builds child
 * elements recursively from an "Elements" list. It then marks the element as an axis or as a
 * multi-bit button, and for those it works out substitute limits, which MinValue and MaxValue
 * return instead of the reported ones. WrapNegative uses the bit size to turn negative readings
 * into unsigned ones, DumpTree and ToString print the whole tree, and CompareByUsage gives a sort
 * order.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;

internal sealed class HidElement {
    /// <summary>
    /// Key whose IntPtr value becomes ElementRef; when the key is absent, ElementRef stays
    /// IntPtr.Zero.
    /// </summary>
    public const string ElementRefPtrKey = "ElementRefPtr";

    private Dictionary<string, object> properties;
    private HidUsage usage;
    private List<HidElement> childElements;
    private IntPtr elementRef;

    private readonly bool isAxis;
    private readonly bool isSpecialUsage;

    private long pseudoMin;
    private long pseudoMax;
    private bool hasPseudoLimits;
    /// <summary>
    /// Two to the power of the report bit size, set only for sizes 1 to 31 (8 bits gives 256);
    /// otherwise it stays 0.
    /// </summary>
    private int unsignedMax;

    private uint bitSize;

    public string UsagePageName {
        get { return usage.DisplayText; }
    }

    public uint Cookie {
        get {
            // The value is unboxed straight to uint, so a stored value of any other type throws.
            if(!properties.ContainsKey("ElementCookie")) return 0u; // No cookie, so no value
            return (uint)properties["ElementCookie"];
        }
    }

    public HidUsage Usage {
        get { return usage; }
    }

    public List<HidElement> Children {
        get { return childElements; }
    }

    public string Name {
        // The indexer throws KeyNotFoundException when the key is absent; the same holds for the
        // flag properties below.
        get { return (string)properties["Name"]; }
    }

    public bool HasNullState {
        get { return (bool)properties["HasNullState"]; }
    }

    public bool HasPreferredState {
        get { return (bool)properties["HasPreferredState"]; }
    }

    public bool IsArray {
        get { return (bool)properties["IsArray"]; }
    }

    public bool IsRelative {
        get { return (bool)properties["IsRelative"]; }
    }

    public bool IsWrapping {
        get { return (bool)properties["IsWrapping"]; }
    }

    /// <summary>
    /// For axes and multi-bit buttons this returns the limit chosen by ComputePseudoLimits, not the
    /// reported "Max".
    /// </summary>
    public long MaxValue {
        get {
            if(this.isAxis || this.isSpecialUsage) return pseudoMax;
            return (long)properties["Max"];
        }
    }

    public long MinValue {
        get {
            if(this.isAxis || this.isSpecialUsage) return pseudoMin;
            return (long)properties["Min"];
        }
    }

    public uint BitSize {
        get { return (uint)properties["ReportSize"]; }
    }

    public IntPtr ElementRef {
        get { return elementRef; }
    }

    public bool IsAxis {
        get { return this.isAxis; }
    }

    public bool IsSpecialUsage {
        get { return this.isSpecialUsage; }
    }

    public HidElement(Dictionary<string, object> properties) {
        this.properties = properties;
        // Both values are cast to ushort below, so bits above 16 are dropped.
        uint usagePage = CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "UsagePage");
        uint usageId = CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "Usage");
        this.usage = new HidUsage((ushort)usagePage, (ushort)usageId);
        if(properties.ContainsKey(ElementRefPtrKey)) {
            this.elementRef = (IntPtr)properties[ElementRefPtrKey];
        }
        if(this.properties.ContainsKey("Elements")) {
            var elementList = (List<object>)this.properties["Elements"];
            // Recursion: each child's constructor builds its own children the same way.
            this.childElements = HidElement.CreateElements(elementList);
        } else {
            this.childElements = new List<HidElement>();
        }

        // Reads "ReportSize", so the key must be present or construction throws.
        this.bitSize = this.BitSize;
        if(this.bitSize > 0u && this.bitSize < 32u) this.unsignedMax = 1 << (int)this.bitSize;

        // Order matters: bitSize must be set first, because the multi-bit button check and
        // ComputePseudoLimits both read it, and isSpecialUsage last, so that ComputePseudoLimits
        // reads the reported limits. Special means a button wider than one bit.
        bool isButton;
        // An axis usage returns true with isButton false, so isAxis is set; a button usage wider
        // than one bit returns true with isButton true.
        if(this.IsInputUsage((ushort)usagePage, (ushort)usageId, out isButton)) {
            this.ComputePseudoLimits();
            this.isSpecialUsage = isButton;
            if(!this.isSpecialUsage) this.isAxis = true;
        }
    }

    /// <summary>
    /// Every list entry must be a Dictionary&lt;string, object&gt;, or the cast throws.
    /// </summary>
    public static List<HidElement> CreateElements(List<object> list) {
        var elements = new List<HidElement>();
        for(int i = 0; i < list.Count; i++) {
            var elementProperties = (Dictionary<string, object>)list[i];
            var element = new HidElement(elementProperties);
            elements.Add(element);
        }
        return elements;
    }

    public Dictionary<string, object> Properties {
        get { return this.properties; }
    }

    /// <summary>
    /// Returns the name unchanged.
    /// </summary>
    public string NormalizeName(string name) {
        return name;
    }

    /// <summary>
    /// Only elements whose limits were rebuilt from the bit size are adjusted: with 8 bits, -1 plus
    /// 256 gives 255.
    /// </summary>
    public int WrapNegative(int value) {
        if(this.hasPseudoLimits && value < 0) value += this.unsignedMax;
        return value;
    }

    /// <summary>
    /// Each child is titled with the parent's indent and its index, and nested four spaces deeper.
    /// </summary>
    public string DumpTree(string title, string indent) {
        var text = title + ":\n" + indent + "DDHidElement:\n" +
                indent + "usagePage = " + this.Usage.UsagePage + "\n" +
                indent + "usage = " + this.Usage.UsageName + "\n" +
                indent + "cookie = " + this.Cookie + "\n" +
                indent + "name = " + this.Name + "\n" +
                indent + "hasNullState = " + this.HasNullState + "\n" +
                indent + "hasPreferredState = " + this.HasPreferredState + "\n" +
                indent + "isArray = " + this.IsArray + "\n" +
                indent + "isRelative = " + this.IsRelative + "\n" +
                indent + "isWrapping = " + this.IsWrapping + "\n" +
                indent + "maxValue = " + this.MaxValue + "\n" +
                indent + "minValue = " + this.MinValue + "\n" +
                indent + "elementRef = " + this.ElementRef + "\n" +
                indent + "bitSize = " + this.BitSize + "\n" +
                indent + "unsignedMax = " + this.unsignedMax + "\n";
        var index = 0;
        foreach(var child in this.childElements) {
            text += child.DumpTree(indent + "Child element [" + index + "]", indent + "    ");
            index++;
        }
        return text;
    }

    public override string ToString() {
        var text = "DDHidElement:\n" +
            "usagePage = " + this.Usage.UsagePage + "\n" +
            "usage = " + this.Usage.UsageName + "\n" +
            "cookie = " + this.Cookie + "\n" +
            "name = " + this.Name + "\n" +
            "hasNullState = " + this.HasNullState + "\n" +
            "hasPreferredState = " + this.HasPreferredState + "\n" +
            "isArray = " + this.IsArray + "\n" +
            "isRelative = " + this.IsRelative + "\n" +
            "isWrapping = " + this.IsWrapping + "\n" +
            "maxValue = " + this.MaxValue + "\n" +
            "minValue = " + this.MinValue + "\n" +
            "elementRef = " + this.ElementRef + "\n" +
            "bitSize = " + this.BitSize + "\n" +
            "unsignedMax = " + this.unsignedMax + "\n";
        // Each child's text starts after an extra newline, and since every dump already ends in
        // one, a blank line separates them.
        foreach(var child in this.childElements) {
            text += "\n";
            text += child.ToString();
        }
        return text;
    }

    private bool IsInputUsage(ushort usagePage, ushort usageId, out bool isButton) {
        isButton = false;
        if(HidUsageClassifier.IsAxisUsage(usagePage, usageId)) return true;
        // Axis classification wins, so a usage that is both never counts as a button.
        return this.IsMultiBitButton(usagePage, usageId, out isButton);
    }

    private bool IsMultiBitButton(ushort usagePage, ushort usageId, out bool isButton) {
        isButton = false;
        // One-bit buttons are excluded, so ordinary buttons get no special limits.
        if(this.bitSize <= 1u) return false;
        isButton = HidUsageClassifier.IsButtonUsage(this.Usage.UsagePage, this.Usage.UsageId);
        return isButton;
    }

    private void ComputePseudoLimits() {
        // Used when the reported range is inverted or narrower than 2, as with Min 0 and Max 1.
        // With 8 bits this gives 0 to 255, and with 1 bit or 32 bits or more it falls back to 0 to
        // 65535.
        if(this.MinValue > this.MaxValue || this.MaxValue - this.MinValue < 2L) {
            if(this.BitSize > 1u && this.BitSize < 32u) {
                int range = 1 << (int)this.BitSize;
                this.pseudoMin = 0L;
                this.pseudoMax = range - 1;
            } else {
                this.pseudoMin = 0L;
                this.pseudoMax = ushort.MaxValue;
            }
            // Only this fallback enables the negative wrapping in WrapNegative.
            this.hasPseudoLimits = true;
        } else {
            // A usable reported range is copied as is, and negative values are then left alone.
            this.pseudoMin = this.MinValue;
            this.pseudoMax = this.MaxValue;
        }
    }

    /// <summary>
    /// Orders by usage page and then by usage id, in the shape List.Sort expects: page 1 usage 5
    /// against page 1 usage 7 gives -1.
    /// </summary>
    public static int CompareByUsage(HidElement x, HidElement y) {
        uint xPage = x.Usage.UsagePage;
        uint xUsage = x.Usage.UsageId;
        uint yPage = y.Usage.UsagePage;
        uint yUsage = y.Usage.UsageId;
        if(xPage < yPage) return -1;
        if(xPage > yPage) return 1;
        if(xUsage >= yUsage) {
            if(xUsage > yUsage) return 1;
            return 0;
        }
        return -1;
    }
}

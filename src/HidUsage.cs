/// <summary>
/// Holds one HID usage page and usage id, fixed at construction, and formats them for display using
/// names from the shared UsageNameTables.
/// </summary>
internal sealed class HidUsage {
    private ushort usagePage;
    private ushort usageId;
    public static HidUsage Create(ushort usagePage, ushort usageId) {
        return new HidUsage(usagePage, usageId);
    }
    public HidUsage(ushort usagePage, ushort usageId) {
        this.usagePage = usagePage;
        this.usageId = usageId;
    }
    public ushort UsagePage {
        get {
            return usagePage;
        }
    }
    public ushort UsageId {
        get {
            return usageId;
        }
    }
    public string UsageName {
        get {
            UsageNameTables tables = UsageNameTables.Instance;
            return tables.GetUsageName(usagePage, usageId);
        }
    }
    public string DisplayText {
        get {
            // Page 1 with id 48 formats as "X (0x1 : 0x30)".
            return string.Format("{0} (0x{1:X} : 0x{2:X})", UsageName, usagePage, usageId);
        }
    }
    public string UsageLabel {
        get {
            return string.Format("HID Usage: {0}", UsageName);
        }
    }
    /// <summary>
    /// Both parts must match; the same id on another page returns false.
    /// </summary>
    public bool Matches(ushort usagePage, ushort usageId) {
        return this.usagePage == usagePage && this.usageId == usageId;
    }
}

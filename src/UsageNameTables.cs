/// <summary>
/// Maps HID usage page and id pairs to readable names for HidUsage. A single shared instance is
/// built from CreateTables on the first read of Instance, and that table set holds only the Generic
/// Desktop page. GetUsageName scans the tables for the page id, then looks the usage id up in that
/// page's dictionary.
/// </summary>
internal sealed class UsageNameTables {
    private static UsageNameTables instance;
    private UsageTable[] usageTables;
    /// <summary>
    /// Built on first access and reused afterward; the tables are never rebuilt.
    /// </summary>
    public static UsageNameTables Instance {
        get {
            if (instance == null) {
                UsageTable[] tables = CreateTables();
                instance = new UsageNameTables(tables);
            }
            return instance;
        }
    }
    public UsageNameTables(UsageTable[] lookupTables) {
        usageTables = lookupTables;
    }
    /// <summary>
    /// The first table whose PageId matches decides the result. Page 1 with id 48 gives "X", page 1
    /// with id 9 gives "9", and page 2 with id 48 gives "Unknown usage: 0x30".
    /// </summary>
    public string GetUsageName(uint usagePage, uint usageId) {
        for (int i = 0; i < usageTables.Length; i++) {
            if (usageTables[i].PageId == usagePage) {
                string name;
                // An id missing from a known page comes back as decimal text, unlike the hex form
                // used for an unknown page.
                if (!usageTables[i].Usages.TryGetValue(usageId, out name)) {
                    return usageId.ToString();
                }
                return name;
            }
        }
        return "Unknown usage: 0x" + usageId.ToString("x");
    }
    private static UsageTable[] CreateTables() {
        UsageTable[] tables = new UsageTable[1];
        UsageTable table = new UsageTable();
        table.PageId = 1u;
        table.PageName = "Generic Desktop";
        System.Collections.Generic.Dictionary<uint, string> usages = new System.Collections.Generic.Dictionary<uint, string>();
        // Dictionary.Add throws on a duplicate key, so each id may appear only once.
        usages.Add(0u, "Undefined");
        usages.Add(1u, "Pointer");
        usages.Add(2u, "Mouse");
        usages.Add(3u, "Reserved");
        usages.Add(4u, "Joystick");
        usages.Add(5u, "Game Pad");
        usages.Add(6u, "Keyboard");
        usages.Add(7u, "Keypad");
        usages.Add(8u, "Multi-axis Controller");
        // Ids between listed ranges, such as 9 through 47, have no entry and fall back to decimal
        // text.
        usages.Add(48u, "X");
        usages.Add(49u, "Y");
        usages.Add(50u, "Z");
        usages.Add(51u, "Rx");
        usages.Add(52u, "Ry");
        usages.Add(53u, "Rz");
        usages.Add(54u, "Slider");
        usages.Add(55u, "Dial");
        usages.Add(56u, "Wheel");
        usages.Add(57u, "Hat Switch");
        usages.Add(58u, "Counted Buffer");
        usages.Add(59u, "Byte Count");
        usages.Add(60u, "Motion Wakeup");
        usages.Add(64u, "Vx");
        usages.Add(65u, "Vy");
        usages.Add(66u, "Vz");
        usages.Add(67u, "Vbrx");
        usages.Add(68u, "Vbry");
        usages.Add(69u, "Vbrz");
        usages.Add(70u, "Vno");
        usages.Add(128u, "System Control");
        usages.Add(129u, "System Power Down");
        usages.Add(130u, "System Sleep");
        usages.Add(131u, "System Wake Up");
        usages.Add(132u, "System Context Menu");
        usages.Add(133u, "System Main Menu");
        usages.Add(134u, "System App Menu");
        usages.Add(135u, "System Menu Help");
        usages.Add(136u, "System Menu Exit");
        usages.Add(137u, "System Menu Select");
        usages.Add(138u, "System Menu Right");
        usages.Add(139u, "System Menu Left");
        usages.Add(140u, "System Menu Up");
        usages.Add(141u, "System Menu Down");
        usages.Add(144u, "D-pad Up");
        usages.Add(145u, "D-pad Down");
        usages.Add(146u, "D-pad Right");
        usages.Add(147u, "D-pad Left");
        table.Usages = usages;
        tables[0] = table;
        return tables;
    }
}

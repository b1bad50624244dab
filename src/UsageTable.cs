/// <summary>
/// One usage page: its id, its name and an id-to-name map.
/// </summary>
internal class UsageTable {
    public uint PageId;
    public string PageName;
    public System.Collections.Generic.Dictionary<uint, string> Usages;
}

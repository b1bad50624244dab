internal partial class HidUsageClassifier {
    /// <summary>
    /// Usage page identifiers. IsAxisUsage and IsButtonUsage switch on these to pick which nested
    /// classifier reads the usage number.
    /// </summary>
    public const ushort GenericDesktopPage = 1;
    public const ushort SimulationPage = 2;
    public const ushort GamePage = 5;
    public const ushort ButtonPage = 9;
    public const ushort ConsumerPage = 12;
    /// <summary>
    /// There is no case for ButtonPage, so page 9 usages fall to default and are never axes. Any
    /// page without a case, such as 3, also gives false. For example, (1, 0x30) goes to
    /// GenericDesktop.IsAxis and returns true.
    /// </summary>
    public static bool IsAxisUsage(ushort usagePage, ushort usage) {
        switch (usagePage) {
            case GenericDesktopPage:
                return HidUsageClassifier.GenericDesktop.IsAxis(usage);
            case SimulationPage:
                return HidUsageClassifier.SimulationUsages.IsSimulationAxis(usage);
            case GamePage:
                return HidUsageClassifier.GameUsages.IsGameAxis(usage);
            case ConsumerPage:
                return HidUsageClassifier.ConsumerUsages.IsConsumerAxis(usage);
            default:
                return false;
        }
    }
    /// <summary>
    /// The page picks the classifier, so the same usage can give different answers on different
    /// pages. For example, 0xB3 is a button on page 2 but gives false on page 1.
    /// </summary>
    public static bool IsButtonUsage(ushort usagePage, ushort usage) {
        switch (usagePage) {
            case GenericDesktopPage:
                return HidUsageClassifier.GenericDesktop.IsButton(usage);
            case SimulationPage:
                return HidUsageClassifier.SimulationUsages.IsSimulationButton(usage);
            case GamePage:
                return HidUsageClassifier.GameUsages.IsGameButton(usage);
            case ButtonPage:
                // Every usage on page 9 counts as a button, including usage 0, so no range check
                // is made on usage.
                return true;
            case ConsumerPage:
                return HidUsageClassifier.ConsumerUsages.IsConsumerButton(usage);
            default:
                return false;
            }
    }
    /// <summary>
    /// Page 9 and page 12 are excluded, while page 2 and page 5 also appear in
    /// IsNonDesktopButtonPage; the two sets overlap.
    /// </summary>
    public static bool IsAxisOrHatPage(ushort usagePage) {
        switch (usagePage) {
            case GenericDesktopPage:
            case SimulationPage:
            case GamePage:
                return true;
        }
        return false;
    }
    /// <summary>
    /// GenericDesktopPage is absent even though IsButtonUsage finds buttons on it (Start, Select
    /// and the Dpad usages). So this returns false for page 1, and true only for pages 9, 12, 2 and
    /// 5.
    /// </summary>
    public static bool IsNonDesktopButtonPage(ushort usagePage) {
        switch (usagePage) {
            case ButtonPage:
            case ConsumerPage:
            case SimulationPage:
            case GamePage:
                return true;
        }
        return false;
    }
    /// <summary>
    /// Checks the page before the usage, because 0x39 means HatSwitch only on the Generic Desktop
    /// page. For example, (5, 0x39) returns false.
    /// </summary>
    public static bool IsHatSwitch(ushort usagePage, ushort usage) {
        if (usagePage != GenericDesktopPage) return false;
        return usage == (ushort)GenericDesktop.GenericDesktopUsage.HatSwitch;
    }
}

internal partial class HidUsageClassifier {
    public const ushort GenericDesktopPage = 1;
    public const ushort SimulationPage = 2;
    public const ushort GamePage = 5;
    public const ushort ButtonPage = 9;
    public const ushort ConsumerPage = 12;
    /// <summary>
    /// Page 9 is never an axis here: it falls to the default branch, so every button-page usage
    /// reports false even though IsButtonUsage accepts it.
    /// </summary>
    public static bool IsAxisUsage(ushort a, ushort b) {
        switch (a) {
            case GenericDesktopPage:
                return HidUsageClassifier.GenericDesktop.IsAxis(b);
            case SimulationPage:
                return HidUsageClassifier.SimulationUsages.IsSimulationAxis(b);
            case GamePage:
                return HidUsageClassifier.GameUsages.IsGameAxis(b);
            case ConsumerPage:
                return HidUsageClassifier.ConsumerUsages.IsConsumerAxis(b);
            default:
                return false;
        }
    }
    /// <summary>
    /// Unknown pages return false rather than throwing, so callers can pass any page and treat
    /// false as "not a button".
    /// </summary>
    public static bool IsButtonUsage(ushort a, ushort b) {
        switch (a) {
            case GenericDesktopPage:
                return HidUsageClassifier.GenericDesktop.IsButton(b);
            case SimulationPage:
                return HidUsageClassifier.SimulationUsages.IsSimulationButton(b);
            case GamePage:
                return HidUsageClassifier.GameUsages.IsGameButton(b);
            case ButtonPage:
                // Every usage on page 9 counts as a button, including usage 0, so no range check
                // is made on b.
                return true;
            case ConsumerPage:
                return HidUsageClassifier.ConsumerUsages.IsConsumerButton(b);
            default:
                return false;
            }
    }
    /// <summary>
    /// Page 9 and page 12 are excluded, while page 2 and page 5 also appear in
    /// IsConsumerOrButtonPage; the two sets overlap.
    /// </summary>
    public static bool IsPointerPage(ushort a) {
        switch (a) {
            case GenericDesktopPage:
            case SimulationPage:
            case GamePage:
                return true;
        }
        return false;
    }
    public static bool IsConsumerOrButtonPage(ushort a) {
        switch (a) {
            case ButtonPage:
            case ConsumerPage:
            case SimulationPage:
            case GamePage:
                return true;
        }
        return false;
    }
    /// <summary>
    /// True only for page 1 with usage 0x39 (HatSwitch); a 0x39 on any other page, such as
    /// GameUsage57 on page 5, returns false.
    /// </summary>
    public static bool IsPageOneUsage57(ushort a, ushort b) {
        if (a != GenericDesktopPage) return false;
        return b == (ushort)GenericDesktop.GenericDesktopUsage.HatSwitch;
    }
}

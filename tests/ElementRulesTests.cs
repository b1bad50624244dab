/*
 * Checks, on single elements, the rules the device jobs rely on. These cover which elements a
 * report collection accepts and how it orders them, and how axis readings in unsigned, signed and
 * reversed ranges scale to -65535..65535 or 0..65535. They also cover when reported limits are
 * replaced and how hat steps become hundredths of degrees. The assembly attribute makes every test
 * class run one at a time, since the tests share MacStub's plugged devices and ReInput's static
 * settings.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The element rules the jobs rest on, on elements built as HidDeviceReader describes them.
/// </summary>
public class ElementRulesTests {

    /// <summary>
    /// Builds the element from the same keys that HidDeviceReader fills, so the constructor's own
    /// limit rules apply to it.
    /// </summary>
    internal static HidElement Element(uint page, uint usage, uint size, long min, long max, uint cookie) {
        return new HidElement(new Dictionary<string, object> {
            { "UsagePage", page }, { "Usage", usage }, { "ReportSize", size },
            { "Min", min }, { "Max", max }, { "ElementCookie", cookie }
        });
    }

    [Fact]
    public void ReportElementsSortAxesAndHatsAndRejectButtons() {
        HidReportElements stick = new HidReportElements();
        HidElement x = Element(1, 0x30, 8, 0, 255, 1);
        HidElement y = Element(1, 0x31, 8, 0, 255, 2);
        HidElement z = Element(1, 0x32, 8, 0, 255, 3);
        HidElement secondX = Element(1, 0x30, 8, 0, 255, 4);
        HidElement hat = Element(1, 0x39, 4, 0, 7, 5);
        HidElement button = Element(9, 1, 1, 0, 1, 6);
        HidElement consumer = Element(12, 0xE9, 1, 0, 1, 7);

        // In the HID usage tables, page 1 usages 0x30, 0x31, 0x32 and 0x39 are X, Y, Z and hat
        // switch; page 9 buttons and page 12 consumer controls are refused.
        Assert.True(stick.TryAddElement(hat));
        Assert.True(stick.TryAddElement(y));
        Assert.True(stick.TryAddElement(x));
        Assert.True(stick.TryAddElement(z));
        Assert.True(stick.TryAddElement(secondX));
        Assert.False(stick.TryAddElement(button));
        Assert.False(stick.TryAddElement(consumer));

        // The first X and Y added become the named axes; the second X only counts toward
        // AxisCount.
        Assert.Same(x, stick.XAxis);
        Assert.Same(y, stick.YAxis);
        Assert.Equal(4, stick.AxisCount);
        Assert.Equal(1, stick.PovElementCount);
        // X and Y come first, then the other axes in the order they were added (z before secondX),
        // then the hat, even though the hat and y were added first.
        Assert.Equal(new[] { x, y, z, secondX, hat }, stick.GetAllElements());
    }

    [Fact]
    public void AxisElementScalesUnsignedAndWrapsSignedReadings() {
        HIDAxisElement unsigned8 = new HIDAxisElement(0, 1, 0x30, 0, 8, 0, 255, 0, 255, 0, 0, 0, false);
        Assert.Equal(0, unsigned8.Value);
        unsigned8.CurrentValue = 0;
        // The range 0..255 spreads over -65535..65535, so 0 gives the bottom end; before any
        // reading, Value is 0.
        Assert.Equal(-65535, unsigned8.Value);
        unsigned8.CurrentValue = 255;
        Assert.Equal(65535, unsigned8.Value);

        HIDAxisElement signed8 = new HIDAxisElement(0, 1, 0x31, 0, 8, -128, 127, -128, 127, 0, 0, 0, false);
        // An 8-bit raw value of 128 is read as -128, the signed minimum, which gives -65535.
        signed8.CurrentValue = 128; // -128 as a signed byte
        Assert.Equal(-65535, signed8.Value);
        signed8.CurrentValue = 127;
        Assert.Equal(65535, signed8.Value);

        // A reversed signed range falls back to the bit size: -128..127 for 8 bits.
        HIDAxisElement reversed8 = new HIDAxisElement(0, 1, 0x33, 0, 8, 127, -128, 127, -128, 0, 0, 0, false);
        reversed8.CurrentValue = 128;
        Assert.Equal(-65535, reversed8.Value);
        reversed8.CurrentValue = 127;
        Assert.Equal(65535, reversed8.Value);

        // With the last argument true, the same range maps to 0..65535 instead, so 0 gives 0.
        HIDAxisElement trigger = new HIDAxisElement(0, 1, 0x32, 0, 8, 0, 255, 0, 255, 0, 0, 0, true);
        trigger.CurrentValue = 0;
        Assert.Equal(0, trigger.Value);
        trigger.CurrentValue = 255;
        Assert.Equal(65535, trigger.Value);
    }

    [Fact]
    public void ReportedLimitsAreReplacedOnlyWhenTheyCannotScale() {
        HidElement pressureButton = Element(9, 1, 8, 0, 100, 1);
        // An 8-bit button page element keeps its reported 0..100 limits.
        Assert.True(pressureButton.IsSpecialUsage);
        Assert.Equal(0, pressureButton.MinValue);
        Assert.Equal(100, pressureButton.MaxValue);
        HidElement reversedAxis = Element(1, 0x30, 8, 255, 0, 2);
        Assert.Equal(0, reversedAxis.MinValue);
        // A minimum above the maximum is swapped, giving 0..255.
        Assert.Equal(255, reversedAxis.MaxValue);
    }

    [Fact]
    public void HatElementReadsStepsAndCentre() {
        HIDHatElement hat = new HIDHatElement(0, 1, 0x39, 0, 4, 0, 7, 0, 315, 0, 0, 0);
        Assert.Equal(-1, hat.Value);
        hat.CurrentValue = 2;
        // Step 2 of 0..7 over 0..315 is 90 degrees, reported as 9000; the centre, before any
        // reading, is -1.
        Assert.Equal(9000, hat.Value);
        hat.CurrentValue = 7;
        Assert.Equal(31500, hat.Value);
    }
}

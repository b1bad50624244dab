/*
 * Models the inputs of a HID controller report as elements that hold a raw value and convert it
 * when read. Each element stores its report id, usage page, usage, data index and bit size. The
 * raw value is written into the public CurrentValue field and read back through Value. Axes
 * sign-extend negative-range values and scale them to -65535..65535, returning 0 at their center.
 * Hats turn a position into an angle in 4500 steps, or -1 when out of range. Clear resets the raw
 * value to the element's center, and each constructor calls it last.
 */
using UnityEngine;
using System;

using Rewired;
using Rewired.Utils.Interfaces;

#pragma warning disable 628, 626, 169
#pragma warning disable 414, 219, 162

#region Enums
/// <summary>
/// Bit flags. LowTenBits is 0x3FF and covers Bit0 through Bit9 together.
/// </summary>
internal enum ControllerFlags : uint
{
    Bit0 = (uint)(1 << 0),
    Bit1 = (uint)(1 << 1),
    Bit2 = (uint)(1 << 2),
    Bit3 = (uint)(1 << 3),
    Bit4 = (uint)(1 << 4),
    Bit5 = (uint)(1 << 5),
    Bit6 = (uint)(1 << 6),
    Bit7 = (uint)(1 << 7),
    Bit8 = (uint)(1 << 8),
    Bit9 = (uint)(1 << 9),
    LowTenBits = (uint)(1 << 10) - 1,
    Bit29 = (uint)(1 << 29),
    Bit30 = (uint)(1 << 30),
    /// <summary>
    /// Written as 1u &lt;&lt; 31 because (uint)(1 &lt;&lt; 31) converts a negative constant int,
    /// which a checked constant conversion rejects at compile time.
    /// </summary>
    Bit31 = 1u << 31,
    AllBits = 0xFFFFFFFF
}

internal enum FeatureFlags : uint {
    Bit0 = (uint)(1 << 0),
    Bit1 = (uint)(1 << 1),
    Bit2 = (uint)(1 << 2),
    Bit3 = (uint)(1 << 3),
    Bit4 = (uint)(1 << 4),
    Bit5 = (uint)(1 << 5),
    Bit6 = (uint)(1 << 6),
    Bit7 = (uint)(1 << 7),
    Bit8 = (uint)(1 << 8),
    Bit9 = (uint)(1 << 9),
    Bit10 = (uint)(1 << 10),
    Bit11 = (uint)(1 << 11),
}

internal enum ElementFlags : uint {
    Bit0 = (uint)(1 << 0),
    Bit1 = (uint)(1 << 1),
    Bit2 = (uint)(1 << 2),
    Bit3 = (uint)(1 << 3),
    Bit4 = (uint)(1 << 4),
    Bit5 = (uint)(1 << 5),
}
#endregion

#region Classes
/// <summary>
/// Base for report elements. Its identifying fields are readonly and set once by the constructor,
/// and subclasses implement Clear to put their raw value back at its resting value.
/// </summary>
internal abstract class HIDElementBase {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;
    public abstract void Clear();

    public HIDElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        this.ReportId = reportId;
        this.UsagePage = usagePage;
        this.Usage = usage;
        this.DataIndex = dataIndex;
        this.BitSize = bitSize;
    }
}

internal class HIDAxisElement : HIDElementBase {
    public readonly bool IsSigned;
    /// <summary>
    /// Set only by SetupSignedConversion. hasSignedConversion stays false when the bit size is
    /// outside 1..31, and Value then reads the raw number without sign extension.
    /// </summary>
    private int signedMaxPositive;
    private int signedWrapOffset;
    private bool hasSignedConversion;

    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int CenterValue;
    public readonly int MinimumValue;
    public readonly int MaximumValue;
    public readonly int NeutralValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint CurrentValue;

    /// <summary>
    /// Sign-extends the raw value, then maps it linearly from the logical range to
    /// MinimumValue..MaximumValue. For a signed 8-bit axis, raw 200 exceeds 127, so 256 is
    /// subtracted to give -56. For logical 0..255 the center is 127, which returns 0; raw 255 gives
    /// 255 * 131070 / 255 - 65535 = 65535, and raw 0 gives -65535.
    /// </summary>
    public virtual int Value {
        get {
            int v = (int)this.CurrentValue;
            if (this.IsSigned && this.hasSignedConversion)
                while (v > this.signedMaxPositive)
                    v += this.signedWrapOffset;

            if (v == this.CenterValue)
                return this.NeutralValue;
            // The float result is truncated toward zero by the int cast.
            return (int)Remap((float)v, (float)this.LogicalMinimum, (float)this.LogicalMaximum, (float)this.MinimumValue, (float)this.MaximumValue);
        }
    }

    public HIDAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        this.LogicalMinimum = logicalMin;
        this.LogicalMaximum = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        this.IsSigned = logicalMin < 0 || logicalMax < 0;
        // A reversed or too narrow logical range is replaced by one derived from the bit size. For
        // 8 bits unsigned that is 0..255 with center 128, signed -128..127; outside 2..31 bits a
        // 16-bit range is assumed.
        if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // A zero minimum with a negative maximum on both the logical and the physical range is
            // treated as unsigned, so the range rebuilt below starts at 0.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
                this.IsSigned = false;
            if (bitSize > 1 && bitSize < 32) {
                int valueCount = 1 << bitSize;
                if (this.IsSigned) {
                    this.CenterValue = 0;
                    this.LogicalMinimum = -(valueCount >> 1);
                    this.LogicalMaximum = (valueCount >> 1) - 1;
                } else {
                    this.CenterValue = valueCount >> 1;
                    this.LogicalMinimum = 0;
                    this.LogicalMaximum = valueCount - 1;
                }
            } else if (this.IsSigned) {
                this.CenterValue = 0;
                this.LogicalMinimum = -32768;
                this.LogicalMaximum = 32767;
            } else {
                this.CenterValue = 32768;
                this.LogicalMinimum = 0;
                this.LogicalMaximum = 65535;
            }
        } else {
            // For a usable range the center is half the span, so 0..255 gives 127.
            this.CenterValue = (this.LogicalMaximum - this.LogicalMinimum) / 2;
        }
        this.NeutralValue = 0;
        // Every axis reports on -65535..65535, whatever its bit size.
        this.MinimumValue = -65535;
        this.MaximumValue = 65535;
        if (this.IsSigned) {
            this.SetupSignedConversion();
            // Computed from the constructor arguments, not from the possibly rebuilt fields;
            // -128..127 gives 0.
            this.CenterValue = logicalMax + 1 + logicalMin;
        }
        // Axis buttons report 0..65535, and a raw 0 reads as neutral 0.
        if (isAxisButton) {
            this.LogicalMinimum = 0;
            this.CenterValue = 0;
            this.MinimumValue = 0;
        }
        // Clear runs last so the raw value starts at the final CenterValue.
        this.Clear();
    }

    public override void Clear() { this.CurrentValue = (uint)this.CenterValue; }

    /// <summary>
    /// A source span approximately equal to 0 returns toMin instead of dividing by it.
    /// </summary>
    private static float Remap(float value, float fromMin, float fromMax, float toMin, float toMax) {
        float result;
        float fromRange = fromMax - fromMin;
        if (Rewired.Utils.MathTools.Approximately(fromRange, 0.0f))
            result = toMin;
        else {
            float toRange = toMax - toMin;
            result = (value - fromMin) * toRange / fromRange + toMin;
        }
        return result;
    }

    /// <summary>
    /// The same mapping in integer form. The product is taken in 64 bits so a wide source value
    /// times the target span cannot overflow int before the division.
    /// </summary>
    private static int Remap(int value, int fromMin, int fromMax, int toMin, int toMax) {
        long result;
        int fromRange = fromMax - fromMin;
        if (fromRange == 0)
            result = toMin;
        else {
            int toRange = toMax - toMin;
            result = (long)(value - fromMin) * (long)toRange / fromRange + toMin;
        }
        return (int)result;
    }

    /// <summary>
    /// For 16 bits the largest positive value is 32767 and the wrap offset is -65536, so raw 65535
    /// reads as -1.
    /// </summary>
    private void SetupSignedConversion() {
        if (this.BitSize <= 0 || this.BitSize >= 32) return;

        int valueCount = 1 << this.BitSize;
        int half = valueCount >> 1;
        this.signedMaxPositive = half - 1;
        this.signedWrapOffset = -valueCount;
        this.hasSignedConversion = true;
    }
}

internal class HIDHatElement : HIDElementBase {

    public readonly int LogicalMinimum;
    public readonly int LogicalMaximum;
    public readonly int CenterValue;
    public readonly int MinimumValue;
    public readonly int MaximumValue;
    public readonly int NeutralValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint CurrentValue;
    /// <summary>
    /// Raw values per 4500 step: the logical range divided by 8, but at least 1.
    /// </summary>
    private readonly int valuesPerStep;

    /// <summary>
    /// Returns the angle in steps of 4500 counted from LogicalMinimum, or -1 when the raw value is
    /// outside the logical range. With logical 0..15, valuesPerStep is 2, so raw 5 gives 5 / 2 = 2
    /// steps, which is 9000. A result of 36000 or more wraps to 0.
    /// </summary>
    public int Value {
        get {
            if ((long)this.CurrentValue < this.LogicalMinimum ||
                 (long)this.CurrentValue > this.LogicalMaximum)
                return -1;
            int angle = (int)(((long)this.CurrentValue - this.LogicalMinimum) / this.valuesPerStep * 4500L);
            if (angle >= 36000) angle = 0;
            return angle;
        }
    }

    public HIDHatElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        int valueRange;
        this.LogicalMinimum = logicalMin;
        this.LogicalMaximum = logicalMax;
        this.Units = units;
        this.UnitsExponent = unitsExp;
        this.ReportIndex = reportIndex;
        valueRange = logicalMax - logicalMin + 1;
        // The resting value sits just outside the logical range so Value reads -1 after Clear.
        // Logical 1..8 rests at 0; logical 0..7 would give -1 and so rests at 8.
        this.CenterValue = logicalMin - 1;
        if (this.CenterValue < 0) {
            this.CenterValue = logicalMax + 1;
        }
        this.NeutralValue = -1;
        this.valuesPerStep = Rewired.Utils.MathTools.Clamp(valueRange / 8, 1, Int32.MaxValue);
        this.Clear();
    }

    public override void Clear() { this.CurrentValue = (uint)this.CenterValue; }
}

/// <summary>
/// Returns the raw value unchanged. The base constructor gets a 0..0 range and 0 bits, so it
/// rebuilds an unsigned 0..65535 range, and Clear starts CurrentValue at 32768.
/// </summary>
internal class HIDInfoAxisElement : HIDAxisElement {
    public override int Value { get { return (int)this.CurrentValue; } }

    public HIDInfoAxisElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo)
        : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false)
    {}
}
#endregion

#pragma warning restore 649
#pragma warning restore 628, 626, 169
#pragma warning restore 414, 219, 162

/*
 * Wraps a pointer-sized integer so native signatures can take lengths, such as report sizes, while
 * C# code passes and reads them as int or long through implicit conversions.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal struct NativeIntValue
{
	private nint _value;
	public int IntValue
	{
		get
		{
			// On 64-bit platforms ToInt32 throws OverflowException if the value is outside the int
			// range.
			return ((IntPtr)_value).ToInt32();
		}
	}
	public long LongValue
	{
		get
		{
			return ((IntPtr)_value).ToInt64();
		}
	}
	private NativeIntValue(nint value)
	{
		_value = value;
	}
	public static implicit operator int(NativeIntValue index)
	{
		return ((IntPtr)index._value).ToInt32();
	}
	public static implicit operator NativeIntValue(int value)
	{
		// An int always fits in a pointer-sized value, so 64 becomes native 64 and converts back
		// to 64 unchanged.
		return new NativeIntValue(new IntPtr(value));
	}
	public static implicit operator long(NativeIntValue index)
	{
		return ((IntPtr)index._value).ToInt64();
	}
	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (!(obj is NativeIntValue))
		{
			return false;
		}
		return _value == ((NativeIntValue)obj)._value;
	}
	public bool SameValueAs(NativeIntValue other)
	{
		return _value == other._value;
	}
	public override int GetHashCode()
	{
		return _value.GetHashCode();
	}
}

/*
 * Pairs a native handle with a name and converts implicitly to either one, so a single value can
 * be passed where a pointer or a string is expected.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal struct NamedHandle
{
	private IntPtr _handle;
	private string _name;
	public nint Handle
	{
		get
		{
			return _handle;
		}
	}
	public string Name
	{
		get
		{
			return _name;
		}
	}
	public NamedHandle(nint handle, string csString)
	{
		_handle = handle;
		_name = csString;
	}
	public static implicit operator nint(NamedHandle obj)
	{
		return obj._handle;
	}
	public static implicit operator string(NamedHandle obj)
	{
		return obj._name;
	}
}

/*
 * Decides whether a controller, identified by vendor and product id, is skipped. The lists come
 * from the SDL_GAMECONTROLLER_IGNORE_DEVICES and SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT
 * environment variables. The first read of IsEnabled, directly or through EnsureInitialized, loads
 * both lists; later reads return the cached flag. A non-empty except list takes precedence over
 * the ignore list.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rewired;
using Logger = Rewired.Logger;

internal static class HidUtility {

    private const string SteamApiLibraryName = "libsteam_api";
    private const ushort SteamVendorId = 0x28DE;

    private static readonly List<PidVid> s_ignoredDevices = new List<PidVid>();
    private static readonly List<PidVid> s_ignoredDevicesExcept = new List<PidVid>();
    private static bool s_enabled;
    private static bool s_initialized;

    private static bool IsEnabled {
        get {
            if (s_initialized) return s_enabled;
            #pragma warning disable 162
            // s_initialized is set before LoadIgnoreLists because ParseDeviceList reads IsEnabled
            // again; setting it afterwards would recurse without end.
            s_initialized = true;
            s_enabled = true;
            if(s_enabled)  LoadIgnoreLists();
            return s_enabled;
            #pragma warning restore 162
        }
    }

    /// <summary>
    /// With a non-empty except list, every device is ignored unless its vendor is 0x28DE or its
    /// pair appears on that list. Otherwise only devices whose product and vendor both match an
    /// ignore-list entry are ignored.
    /// </summary>
    internal static bool IsDeviceIgnored(ushort vendorId, ushort productId) {
        if (!IsEnabled) return false;
        int count = s_ignoredDevicesExcept.Count;
        if (count > 0) {
            if (vendorId == SteamVendorId) return false;
            for (int i = 0; i < count; i++) {
                PidVid device = s_ignoredDevicesExcept[i];
                if (device.productId != productId) continue;
                if (device.vendorId == vendorId) return false;
            }
            return true;
        } else {
            count = s_ignoredDevices.Count;
            for (int i = 0; i < count; i++) {
                PidVid device = s_ignoredDevices[i];
                if (device.productId != productId) continue;
                if (device.vendorId != vendorId) continue;
                return true;
            }
        }
        return false;
    }

    internal static void EnsureInitialized() { var _ = IsEnabled; }

    /// <summary>
    /// Calling this again clears and reloads both lists from the variables' current values.
    /// </summary>
    internal static void LoadIgnoreLists() {
        ParseDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), s_ignoredDevices);
        ParseDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), s_ignoredDevicesExcept);
    }

    private static void ParseDeviceList(string value, List<PidVid> list) {
        string[] entries;
        if (!IsEnabled) return;
        list.Clear();
        if (string.IsNullOrEmpty(value)) return;
        entries = value.Split(',');
        if (entries.Length == 0) return;
        for (int i = 0; i < entries.Length; i++) {
            string entry = entries[i];
            // Each entry is reduced to its hex digits, so "0x1234/0x5678" becomes "12345678".
            // Anything other than exactly 8 digits is skipped.
            entry = System.Text.RegularExpressions.Regex.Replace(entry, "0x", "");
            entry = System.Text.RegularExpressions.Regex.Replace(entry, "[^a-fA-F0-9]", "");
            if (string.IsNullOrEmpty(entry)) continue;
            if (entry.Length != 8) continue;
            PidVid device;
            try {
                // The last four digits become the first PidVid argument and the first four the
                // second; for "12345678" that is 0x5678 then 0x1234.
                device = new PidVid(UInt16.Parse(entry.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier), UInt16.Parse(entry.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier));
            } catch(Exception) { continue; }
            list.Add(device);
        }
    }

    /// <summary>
    /// Calls compile away unless the DEBUG_THIS symbol is defined.
    /// </summary>
    [Conditional("DEBUG_THIS")]
    private static void DebugLog(object message) { Logger.Log(message, true); }
}

/*
 * Prefixes messages with [OSXDEBUG] and passes them to Rewired's Logger at debug, warning or error
 * level, turning null into an empty string first; because of Conditional, calls to these methods
 * are compiled away unless OSXDEBUG is defined.
 */
using System.Diagnostics;
using Rewired;

internal static class OsxDebugLogger {
 [Conditional("OSXDEBUG")]
 public static void LogOsxDebug(object o) {
  if(o == null) o = string.Empty;
  Logger.Log("[OSXDEBUG] " + o, true);
 }
 
 [Conditional("OSXDEBUG")]
 public static void LogOsxWarning(object o) {
  if(o == null) o = string.Empty;
  Logger.LogWarning("[OSXDEBUG] " + o, true);
 }

 [Conditional("OSXDEBUG")]
 public static void LogOsxError(object o) {
  if(o == null) o = string.Empty;
  Logger.LogError("[OSXDEBUG] " + o, true);
 }
}

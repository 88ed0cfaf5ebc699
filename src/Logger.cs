/*
 * Filters messages by a static level before passing them to the plugin's BepInEx log. Debug
 * messages are written at info level with a "[DEBUG]" prefix, and only when the level is Debug.
 * EnableDebugLogging has an event-handler signature so it can follow the debug config setting.
 */
using System;
using BepInEx.Logging;

namespace DvergerAutomation;

internal class Logger
{
    public static LogLevel Level = LogLevel.Info;

    public static void EnableDebugLogging(object sender, EventArgs e)
    {
        SetDebugLogging(ValConfig.EnableDebugMode.Value);
    }

    public static void SetDebugLogging(bool state)
    {
        Level = state ? LogLevel.Debug : LogLevel.Info;
    }
    
    public static void LogDebug(string message)
    {
        // In BepInEx, more verbose LogLevel values are larger, so this passes only when Level is
        // Debug.
        if (Level >= LogLevel.Debug)
            DvergerAutomation.Log.LogInfo("[DEBUG]" + message);
    }

    public static void LogInfo(string message)
    {
        if (Level >= LogLevel.Info)
            DvergerAutomation.Log.LogInfo(message);
    }
    
    public static void LogWarning(string message)
    {
        if (Level >= LogLevel.Warning)
            DvergerAutomation.Log.LogWarning(message);
    }
    
    public static void LogError(string message)
    {
        if (Level >= LogLevel.Error)
            DvergerAutomation.Log.LogError(message);
    }
}

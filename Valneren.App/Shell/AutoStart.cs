/*
 * Turns starting with Windows on or off through a per-user Run registry value, and reports whether
 * that value is set.
 */
using System;
using Microsoft.Win32;

namespace Valneren.App.Shell;

/// <summary>Автозапуск Windows-сессии: запись пользователя в <c>HKCU\…\Run</c> (без прав
/// администратора). Путь к программе пишется в кавычках с аргументом <c>--tray</c>, поэтому при входе в
/// систему Valneren поднимается сразу в область уведомлений.</summary>
public static class AutoStart
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Valneren";

    public const string TrayArg = "--tray";

    public static bool IsEnabled
    {
        get
        {
            // OpenSubKey gives null when the key is missing, and the setting counts as on only
            // when the value exists and is a string.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key?.GetValue(ValueName) is string;
        }
    }

    /// <summary>Включает/выключает запуск вместе с Windows.</summary>
    public static void Set(bool enabled)
    {
        // CreateSubKey opens the key for writing, or creates it if it is missing.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        if (enabled)
        {
            string exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("Не удалось определить путь к программе.");
            // The quotes keep a path that contains spaces as a single command.
            key.SetValue(ValueName, $"\"{exe}\" {TrayArg}");
        }
        else
        {
            // Turning it off when no value exists is not an error.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}

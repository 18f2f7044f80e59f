/*
 * Settings are read and written as one AppSettings object rather than key by key.
 */
namespace Valneren.Core.Settings;

/// <summary>Доступ к таблице <c>settings</c>: одна строка (id = 1), по столбцу на каждый параметр.</summary>
public interface ISettingsRepository
{
    /// <summary>Возвращает настройки; без строки настроек — исключение.</summary>
    AppSettings Get();

    void Save(AppSettings settings);
}

/*
 * Settings are read and written as one AppSettings object rather than key by key.
 */
namespace Valneren.Core.Settings;

/// <summary>Доступ к таблице <c>settings</c>: одна строка key/value на каждый параметр.</summary>
public interface ISettingsRepository
{
    /// <summary>Возвращает настройки; отсутствующие ключи берут значения по умолчанию.</summary>
    AppSettings Get();

    void Save(AppSettings settings);
}

/*
 * Lists the shell's working pages, from the dashboard to the licence page.
 */
namespace Valneren.App.Shell;

/// <summary>Рабочие страницы оболочки.</summary>
public enum PageKind
{
    Dashboard,
    Documents,
    Clients,
    Calendar,
    Scanner,
    Tariffs,
    Region,
    Settings,
    License
}

/*
 * Holds the current page and raises Changed only when navigation moves to a different page.
 */
using System;

namespace Valneren.App.Shell;

public sealed class NavigationStore
{
    public PageKind Current { get; private set; }
    public event EventHandler<PageKind>? Changed;
    public void NavigateTo(PageKind page)
    {
        if (Current == page)
        {
            return;
        }

        Current = page;
        Changed?.Invoke(this, page);
    }
}

/*
 * Open records where the panel sits in its DockPanel host, puts a placeholder in that slot and
 * builds a window around the panel. Closing the window by its title bar, by Close or by the
 * placeholder's button runs Restore, which puts the panel back in the same slot. The window takes
 * the host's DataContext, so the status and save-enabled binding paths resolve against the same
 * object as before.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valneren.App.Views;

// Отдельное окно редактора: один и тот же объект EditorPanel переносится
// из своей вкладки в окно и обратно, поэтому данные (привязки, редактор,
// состояние) общие и не копируются. Пока панель открыта в окне, во вкладке
// остаётся заглушка с возвратом.
public sealed class EditorPopout
{
	private readonly EditorPanel _panel;
	private readonly DockPanel _host;
	private readonly string _title;
	private readonly string _statusPath;
	private readonly RoutedEventHandler _save;
	private readonly string? _enabledPath;

	private Window? _window;
	private FrameworkElement? _placeholder;
	/// <summary>
	/// Position of the panel among the host's children when it was moved out; -1 if it was not
	/// there, which the inserts clamp to 0.
	/// </summary>
	private int _index;

	public EditorPopout(EditorPanel panel, DockPanel host, string title, string statusPath, RoutedEventHandler save, string? enabledPath = null)
	{
		_panel = panel;
		_host = host;
		_title = title;
		_statusPath = statusPath;
		_save = save;
		_enabledPath = enabledPath;
	}

	public bool IsOpen => _window is not null;

	// Всегда Show() (немодальное окно): оно не должно блокировать главное окно.
	public void Open()
	{
		// A second Open only brings the existing window forward, restoring it if minimised.
		if (_window is not null)
		{
			if (_window.WindowState == WindowState.Minimized) { _window.WindowState = WindowState.Normal; }
			_window.Activate();
			return;
		}

		_index = _host.Children.IndexOf(_panel);
		_host.Children.Remove(_panel);
		_placeholder = BuildPlaceholder();
		// The clamp keeps the index valid after the removal: with three children and the panel at
		// 2, the count drops to 2 and the placeholder is inserted at 2.
		_host.Children.Insert(Math.Max(0, Math.Min(_index, _host.Children.Count)), _placeholder);

		_window = new Window
		{
			Title = _title,
			Width = 1000,
			Height = 900,
			MinWidth = 640,
			MinHeight = 480,
			ShowInTaskbar = true,
			WindowStartupLocation = WindowStartupLocation.CenterScreen,
			DataContext = _host.DataContext,
			Content = BuildContent(),
		};
		_window.SetResourceReference(Control.BackgroundProperty, "Bg.App");
		// Закрытие окна: перенести панель обратно на вкладку.
		_window.Closed += (_, _) => Restore();
		_window.Show();
	}

	public void Close() => _window?.Close();

	private UIElement BuildContent()
	{
		var root = new DockPanel { Margin = new Thickness(12) };

		var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
		DockPanel.SetDock(bar, Dock.Top);
		var save = new Button
		{
			Content = "Сохранить",
			Padding = new Thickness(14, 6, 14, 6),
			VerticalAlignment = VerticalAlignment.Center,
		};
		save.SetResourceReference(FrameworkElement.StyleProperty, "Button.Primary");
		save.Click += _save;
		// With no enabledPath the button has no binding and stays enabled.
		if (_enabledPath is not null) { save.SetBinding(UIElement.IsEnabledProperty, _enabledPath); }
		DockPanel.SetDock(save, Dock.Left);
		bar.Children.Add(save);
		var status = new TextBlock
		{
			Margin = new Thickness(12, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			TextWrapping = TextWrapping.Wrap,
		};
		status.SetResourceReference(FrameworkElement.StyleProperty, "Text.Caption");
		status.SetBinding(TextBlock.TextProperty, _statusPath);
		bar.Children.Add(status);
		root.Children.Add(bar);

		// The panel sits in the root's children, so Restore can find it there through the window's
		// Content.
		root.Children.Add(_panel);
		return root;
	}

	private FrameworkElement BuildPlaceholder()
	{
		var text = new TextBlock
		{
			Text = "Редактор открыт в отдельном окне.",
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		text.SetResourceReference(FrameworkElement.StyleProperty, "Text.Caption");

		var back = new Button
		{
			Content = "Вернуть редактор сюда",
			Margin = new Thickness(0, 10, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		back.Click += (_, _) => Close();

		return new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { text, back } };
	}

	private void Restore()
	{
		// Сначала отцепить панель от окна (Content панели окна), затем вернуть её во вкладку.
		if (_window?.Content is Panel winPanel) { winPanel.Children.Remove(_panel); }
		// Clearing _window makes IsOpen false and lets the next Open build a fresh window.
		_window = null;
		if (_placeholder is not null)
		{
			_host.Children.Remove(_placeholder);
			_placeholder = null;
		}
		// WPF allows an element only one parent, so the panel is inserted only if it is not
		// already in the host.
		if (!_host.Children.Contains(_panel))
		{
			_host.Children.Insert(Math.Max(0, Math.Min(_index, _host.Children.Count)), _panel);
		}
	}
}

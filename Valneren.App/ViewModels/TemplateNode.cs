/*
 * Turns a flat template list into a three-level sidebar tree: set, then document type, then one
 * leaf per template file. Each call to BuildTree makes new nodes, so IsExpanded starts false again
 * after every rebuild.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Valneren.Core.Templates;

namespace Valneren.App.ViewModels;

/// <summary>Узел дерева в сайдбаре шаблонов: наборы верхнего уровня, под ними группы по типу документа, листиками — конкретные шаблоны в алфавитном порядке файлов.</summary>
public sealed partial class TemplateNode : ObservableObject
{
    public string Name { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty; // для set-узла — его имя, для группы — её тип
    public Template? Template { get; init; } // null у всех групп-узлов, не null только у листика (сам шаблон)
    public ObservableCollection<TemplateNode> Children { get; } = new();
    /// <summary>
    /// Bound two-way to the tree item, so Refresh can read and restore what the user expanded.
    /// </summary>
    [ObservableProperty] private bool _isExpanded;

    /// <summary>Строит дерево: первым идёт набор БАЗОВЫЕ ШАБЛОНЫ, остальные наборы и группы — по имени.</summary>
    public static ObservableCollection<TemplateNode> BuildTree(IEnumerable<Template> templates)
    {
        var forest = new ObservableCollection<TemplateNode>();
        // Key 0 pins the named set first; the rest sort by name with the default string comparer.
        foreach (var set in templates.GroupBy(t => t.SetName).OrderBy(g => g.Key == "БАЗОВЫЕ ШАБЛОНЫ" ? 0 : 1).ThenBy(g => g.Key))
        {
            var setNode = new TemplateNode { Name = set.Key, Key = set.Key };
            foreach (var group in set.GroupBy(t => t.Type).OrderBy(g => g.Key))
            {
                // The group label carries its count; a type with three files shows "(3)" after the
                // type, and Template stays null.
                var head = new TemplateNode { Name = $"{group.Key} ({group.Count()})", Key = group.Key };
                foreach (var tpl in group.OrderBy(t => t.FileName))
                {
                    // Leaf labels drop the extension; leaves keep the Template and an empty Key.
                    head.Children.Add(new TemplateNode { Name = Path.GetFileNameWithoutExtension(tpl.FileName), Template = tpl });
                }
                setNode.Children.Add(head);
            }
            forest.Add(setNode);
        }
        return forest;
    }
}

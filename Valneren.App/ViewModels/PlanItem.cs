using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.Core.Licensing;
using System.Text.Json;

namespace Valneren.App.ViewModels;

/// <summary>
/// Элемент выбора тарифа.
/// </summary>
public sealed record PlanItem(int Months, string Title, string PriceText, string NoteText);

/*
 * Keeps a list of fee entries and an edit form in sync for a WPF view. Picking an entry copies its
 * values into text fields, and the save and delete commands write back through the repository.
 * Each write reloads the whole list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.Core.Tariffs;

namespace Valneren.App.ViewModels;

public sealed partial class TariffsViewModel : ObservableObject
{
    private readonly ITariffRepository _tariffs;
    /// <summary>
    /// Refresh replaces the whole collection rather than changing it in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Tariff> _items = new();
    [ObservableProperty] private Tariff? _selected;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _region = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _status = string.Empty;

    public TariffsViewModel(ITariffRepository tariffs)
    {
        _tariffs = tariffs;
        Refresh();
    }

    /// <summary>
    /// Runs whenever Selected changes, so clicking an entry fills the form.
    /// </summary>
    partial void OnSelectedChanged(Tariff? value)
    {
        if (value is null)
        {
            ClearFields();
            return;
        }

        Code = value.Code;
        Region = value.Region;
        Name = value.Name;
        // Invariant culture keeps the decimal point as '.', which matches ParseAmount.
        AmountText = value.BaseAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void Refresh()
    {
        Items = new ObservableCollection<Tariff>(_tariffs.GetAll());
    }

    [RelayCommand]
    private void NewTariff()
    {
        // When Selected is already null, the change handler does not fire, so ClearFields below is
        // still needed.
        Selected = null;
        ClearFields();
    }

    [RelayCommand]
    private void SaveTariff()
    {
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Name))
        {
            Status = "Укажите код и название тарифа.";
            return;
        }
        _tariffs.Upsert(new Tariff(
            Id: Selected?.Id ?? 0,
            Code: Code,
            Region: Region,
            Name: Name,
            BaseAmount: ParseAmount(),
            UpdatedAt: DateTime.UtcNow,
            IsCustom: true));
        Refresh();
        Status = $"Тариф «{Name}» сохранён.";
    }

    [RelayCommand]
    private void DeleteTariff()
    {
        if (Selected is null) return;
        _tariffs.Delete(Selected.Id);
        Refresh();
        NewTariff();
    }

    /// <summary>
    /// Spaces are removed first and a comma is read as the decimal point, so "1 500.50" and
    /// "1 500,50" parse to 1500.50. Text that cannot be parsed saves as 0.
    /// </summary>
    private decimal ParseAmount()
        => decimal.TryParse(AmountText.Replace(" ", "").Replace(',', '.'),
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var value) ? value : 0m;

    private void ClearFields()
    {
        Code = string.Empty;
        Region = string.Empty;
        Name = string.Empty;
        AmountText = string.Empty;
    }
}

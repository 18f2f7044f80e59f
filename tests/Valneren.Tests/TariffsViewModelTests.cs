/*
 * The tariffs page's view model (linked from the App) over a database made by MigrationRunner:
 * an amount typed with a thousands space or a decimal comma is stored as its number, and a tariff
 * without a code is refused with the page's message.
 */
using Valneren.App.ViewModels;
using Valneren.Core.Tariffs;
using Xunit;

namespace Valneren.Tests;

public sealed class TariffsViewModelTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly Valneren.Core.Persistence.UnitOfWork _uow;
    private readonly TariffRepository _tariffs;

    public TariffsViewModelTests()
    {
        _uow = _db.Open();
        _tariffs = new TariffRepository(_uow);
    }

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    [Fact]
    public void Saves_amount_with_thousands_space()
    {
        var vm = new TariffsViewModel(_tariffs) { Code = "3.2.2", Name = "Доверенность", AmountText = "1 500.50" };

        vm.SaveTariffCommand.Execute(null);

        var saved = Assert.Single(_tariffs.GetAll());
        Assert.Equal(("3.2.2", 1500.50m, true), (saved.Code, saved.BaseAmount, saved.IsCustom));
        Assert.Single(vm.Items);

        // A comma is the decimal separator, as typed in a Russian locale.
        vm.Code = "3.2.3";
        vm.AmountText = "2 000,75";
        vm.SaveTariffCommand.Execute(null);
        Assert.Equal(2000.75m, _tariffs.GetAll().Single(t => t.Code == "3.2.3").BaseAmount);
    }

    [Fact]
    public void Refuses_tariff_without_code()
    {
        var vm = new TariffsViewModel(_tariffs) { Code = " ", Name = "Доверенность", AmountText = "1000" };

        vm.SaveTariffCommand.Execute(null);

        Assert.Equal("Укажите код и название тарифа.", vm.Status);
        Assert.Empty(_tariffs.GetAll());
    }
}

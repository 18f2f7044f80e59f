/*
 * The client register's view model over a real database: saving a client whose birth date comes
 * from the IIN, refusing a bad IIN or a repeated one with the user's message, and the search that
 * matches words from different fields of the card.
 */
using Valneren.App.ViewModels;
using Valneren.Core.Clients;
using Valneren.Core.Persistence;
using Xunit;

namespace Valneren.Tests;

public sealed class ClientsViewModelTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;
    private readonly ClientRepository _clients;

    public ClientsViewModelTests()
    {
        _uow = _db.Open();
        _clients = new ClientRepository(_uow);
    }

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    private ClientsViewModel Card(string iin, string fullName, string phone = "")
    {
        var vm = new ClientsViewModel(_clients);
        vm.NewClientCommand.Execute(null);
        vm.Iin = iin;
        vm.FullName = fullName;
        vm.Phone = phone;
        return vm;
    }

    [Fact]
    public void Client_with_a_valid_iin_is_saved_with_the_birth_date_it_encodes()
    {
        var vm = Card(" 900101300017 ", "Иванова Айгерим", "8 (701) 234-56-78");

        vm.SaveClientCommand.Execute(null);

        Assert.Equal("Клиент добавлен.", vm.Status);
        var saved = Assert.Single(_clients.GetAll());
        Assert.Equal(("900101300017", "Иванова Айгерим", "1990-01-01", "+7 701 234 56 78"),
            (saved.Iin, saved.DisplayName, saved.Dob, saved.Phone));
        Assert.Single(vm.Clients);
        Assert.Null(vm.Dob);
    }

    [Fact]
    public void Invalid_iin_is_refused_with_its_message_and_nothing_is_saved()
    {
        var vm = Card("900101300018", "Иванова Айгерим");

        vm.SaveClientCommand.Execute(null);

        Assert.Equal("Не сохранено:\nИИН: нужно 12 цифр, и контрольная цифра не сходится — проверьте опечатку.", vm.Status);
        Assert.Empty(_clients.GetAll());
        Assert.Equal("900101300018", vm.Iin);
    }

    [Fact]
    public void Second_client_with_the_same_iin_is_refused_with_the_duplicate_message()
    {
        Card("900101300017", "Иванова Айгерим").SaveClientCommand.Execute(null);
        var vm = Card("900101300017", "Петрова Алия");

        vm.SaveClientCommand.Execute(null);

        Assert.Equal("Клиент с таким ИИН уже есть в базе. Проверьте ИИН.", vm.Status);
        Assert.Single(_clients.GetAll());
    }

    [Fact]
    public void Search_finds_a_client_by_words_from_different_fields_in_any_order()
    {
        Card("900101300017", "Иванова Айгерим").SaveClientCommand.Execute(null);
        Card("850305400010", "Иванова Сауле").SaveClientCommand.Execute(null);
        Card("900101400023", "Петрова Алия").SaveClientCommand.Execute(null);
        var vm = new ClientsViewModel(_clients);

        // The birth date is matched in the Russian form as well as the stored one.
        vm.ClientSearch = "01.01.1990  иванова";

        Assert.Equal("Иванова Айгерим", Assert.Single(vm.Clients).DisplayName);

        vm.ClientSearch = " ";
        Assert.Equal(3, vm.Clients.Count);
    }
}

/*
 * The document job's back end as DocumentsPage and DocumentsViewModel join it, over a real
 * database: a built-in template's bytes are read and parsed, filled with the values DocumentValueMap
 * builds for a stored client (a draft, so without a registry number), and issued by DocumentIssuer
 * under the number the numbering suggests; DOCX and RTF are written from copies with that number in
 * place of [[РЕЕСТР]], while the editor's document keeps the token.
 */
using Valneren.Core.Clients;
using Valneren.Core.Documents;
using Valneren.Core.Region;
using Valneren.Core.Settings;
using Valneren.Core.Templates;
using Valneren.Editor.Docx;
using Valneren.Editor.Model;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Rtf;
using Xunit;

namespace Valneren.Tests;

public class DocumentJobTests
{
    [Fact]
    public void TemplateFilledForClient_IsIssued_WithTheNumberInDocxAndRtf()
    {
        using var db = new TestDb();
        using var uow = db.Open();
        var templates = new TemplateRepository(uow);
        var clients = new ClientRepository(uow);
        var settings = new SettingsRepository(uow);
        var region = new RegionSettingsRepository(uow);

        var file = Path.Combine(BuiltinTemplatesTests.Folder(), "Нотариальные действия", "Доверенности",
            "Доверенность на управление автомобилем.rtf");
        var template = templates.Get(templates.Upsert(new Template(0, "БАЗОВЫЕ ШАБЛОНЫ",
            "Нотариальные действия / Доверенности", Path.GetFileName(file), file, "[]", DateTime.UtcNow)));
        settings.Save(settings.Get() with
        {
            FullName = "Сейткали Айгуль Болатовна", FullNameInstrumental = "Сейткали Айгуль Болатовной",
            LicenseTextRu = "№ 0001234 от 01.02.2010",
        });
        region.Set("location_ru", "город Алматы");
        region.Set("justice_ru", "Министерство юстиции Республики Казахстан");
        var client = clients.Get(clients.Add(new Client(0, "760305300123", "", "Иванов", "Иван", "Иванович", "",
            "1976-03-05", "", "", "г. Алматы, ул. Абая, 1", "", DateTime.UtcNow, DateTime.UtcNow,
            "045678912", "МВД РК", "2015-06-01")));
        var date = new DateTime(2026, 5, 20);

        // LoadTemplate and Fill_Click: the draft's values have no registry number yet.
        var document = RtfReader.Read(File.ReadAllBytes(template.FullPath));
        var values = DocumentValueMap.Build(new DocumentContext(client, null, null, null, settings.Get(), date,
            string.Empty, 5000, region.Get("location_ru") ?? string.Empty, region.Get("location_kz") ?? string.Empty,
            region.Get("justice_ru") ?? string.Empty, region.Get("justice_kz") ?? string.Empty));
        Assert.True(ModelFiller.Fill(document, values) > 0);

        // Save_Click and SaveNew: the suggested number is requested; each file comes from a numbered copy.
        DocumentModel InsertNumber(string number)
        {
            var copy = document.Clone();
            ModelFiller.Fill(copy, new Dictionary<string, string> { ["[[РЕЕСТР]]"] = number });
            return copy;
        }
        var draft = new DocumentDraft(template.Type, template.Id, client.Id, null, null, null,
            date.ToString("yyyy-MM-dd"), 5000m, Path.Combine(Path.GetTempPath(), "doc.rtf"), null, client.DisplayName + "|||");
        var issued = new DocumentIssuer(uow).Issue(draft, number => DocxWriter.Write(InsertNumber(number)), null,
            new RegistryNumbering(uow).Peek(date.Year));
        var rtf = RtfWriter.Write(InsertNumber(issued.Number));

        Assert.Equal("1", issued.Number);
        Assert.Contains("[[РЕЕСТР]]", ModelFiller.FindTokens(document));
        var stored = new DocumentRepository(uow).Get(issued.Id);
        Assert.Equal(("final", "Нотариальные действия / Доверенности"), (stored.Status, stored.Type));
        Assert.All(new[] { DocxReader.Read(stored.DocxPayload!), RtfReader.Read(rtf) }, result =>
        {
            var text = string.Join("\n", result.EnumerateParagraphs().Select(p => p.Text));
            Assert.Contains("город Алматы, Республика Казахстан, двадцатое мая две тысячи двадцать шестого года.", text);
            Assert.Contains("Я, Иванов Иван Иванович, 05.03.1976 года рождения, ИИН 760305300123", text);
            Assert.Contains("удостоверена мной, Сейткали Айгуль Болатовной, нотариусом", text);
            Assert.Contains("Зарегистрировано в реестре за № 1.\nВзыскано: 5 000 тенге.", text);
            // Left for the editor: the second client's slot, which is empty, and the blanks.
            Assert.All(ModelFiller.FindTokens(result), t => Assert.True(t == "[[___]]" || t.StartsWith("[[КЛИЕНТ2"), t));
        });
    }
}

/*
 * Synchronous storage contract for templates keyed by long ids: Upsert returns a long id, and
 * Relocate records the full path, set name, type and file name together.
 */
using System.Collections.Generic;

namespace Valneren.Core.Templates
{
    /// <summary>
    /// Хранилище нотариальных шаблонов.
    /// </summary>
    public interface ITemplateRepository
    {
        Template Get(long id);
        IReadOnlyList<Template> GetAll();
        long Upsert(Template template);
        void Delete(long id);
        void Relocate(long id, string fullPath, string setName, string type, string fileName);
    }
}

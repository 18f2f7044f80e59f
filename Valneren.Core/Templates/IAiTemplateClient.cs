/*
 * Asynchronous contract that sends plain text, with the licence key and hwId, to an AI service and
 * yields an AiTemplateResult, cancellable through the token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Valneren.Core.Templates
{
    /// <summary>
    /// Клиент ИИ-сервиса: преобразование простого текста в шаблон с полями для заполнения.
    /// </summary>
    public interface IAiTemplateClient
    {
        Task<AiTemplateResult> ConvertAsync(string licenseKey, string hwId,
                                            string text, CancellationToken ct = default);
    }
}

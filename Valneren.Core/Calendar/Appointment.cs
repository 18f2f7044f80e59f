/*
 * Immutable appointment row; nullable fields map to SQL NULL, and the reminder fields decide when
 * a reminder is due.
 */
namespace Valneren.Core.Calendar;

public sealed record Appointment(
    long Id,
    long? ClientId,
    long? DocumentId,
    DateTime StartAt,
    int DurationMin,
    string Notes,
    string Status,
    string Title = "",
    int? RemindBeforeMin = null,
    DateTime? RemindedAt = null);

/*
 * Calendar persistence contract: lookup by id, half-open start-time ranges, due-reminder selection
 * and marking, plus add, update and delete.
 */
namespace Valneren.Core.Calendar;

public interface IAppointmentRepository
{
    Appointment Get(long id);
    IReadOnlyList<Appointment> GetRange(DateTime fromInclusive, DateTime toExclusive);
    IReadOnlyList<Appointment> GetDueReminders(DateTime now);
    void MarkReminded(long id, DateTime at);
    long Add(Appointment appointment);
    void Update(Appointment appointment);
    void Delete(long id);
}

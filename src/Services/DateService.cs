/*
 * Supplies the current local clock time through IDateService.
 */
namespace PrintServer.Services;

public class DateService : IDateService
{
    public DateTime Now => DateTime.Now;
}

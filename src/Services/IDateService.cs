/*
 * Exposes the current time as a property of a service.
 */
namespace PrintServer.Services
{

  public interface IDateService
  {
    System.DateTime Now { get; }
  }
}

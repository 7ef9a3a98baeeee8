/*
 * A printer takes jobs asynchronously and raises PrintJobUpdated with PrintJobEventArgs.
 */
using PrintServer.Services;
using System;
using System.Threading.Tasks;

namespace PrintServer.Model
{

  public interface IPrinter
  {
    Task Print(PrintJob printJob);
    event EventHandler<PrintJobEventArgs> PrintJobUpdated;
  }
}

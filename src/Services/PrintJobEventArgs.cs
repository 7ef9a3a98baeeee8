/*
 * Event arguments that carry one print job, set once at construction.
 */
using PrintServer.Model;

namespace PrintServer.Services;

public class PrintJobEventArgs : EventArgs
{
    public PrintJob PrintJob { get; init; }

    public PrintJobEventArgs(PrintJob printJob)
    {
        PrintJob = printJob;
    }
}

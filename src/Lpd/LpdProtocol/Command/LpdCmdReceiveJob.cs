using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using PrintServer.Lpd.LpdProtocol.Model;
using PrintServer.Model;
using PrintServer.Services;

namespace PrintServer.Lpd.LpdProtocol.Command;

/// <summary>
/// Receive job command object. Load control file, load data file, load print job with driver and handle driver action
/// </summary>
public class LpdCmdReceiveJob : LpdCommandHandler
{
    private readonly IConfigService _configService;
    private readonly IPrintJobService _printJobService;

    /// <summary>
    /// If the client sends no valid file size and the data file is read until the stream ends
    /// </summary>
    public bool NoByteCounting { get; private set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="configService"></param>
    /// <param name="printJobService"></param>
    /// <param name="nws"></param>
    /// <param name="buffer"></param>
    public LpdCmdReceiveJob(ILogger logger, IConfigService configService, IPrintJobService printJobService, NetworkStream nws, int buffer = 4096) : base(logger, nws, configService, buffer)
    {
        _configService = configService;
        _printJobService = printJobService;

        Type = LpdCommandType.LPR;
        NoByteCounting = false;
    }

    /// <summary>
    /// Loads the filesize from next command. It is the order in the LPD protocol.
    /// Some Microsoft go rouge and are sending a wrong size value. This will set the NoByteCounting value to true.
    /// </summary>
    /// <returns>The filesize or 0</returns>
    private int LoadFileSize()
    {
        // The size field ends at a space and the file name at the line feed, so the size must be
        // read before the name.
        string file_size_string = LoadStringFromNetworkStream(' ');
        if (file_size_string == string.Empty)
        {
            _logger.LogWarning("Filesize is empty");
        }

        int file_size;
        try
        {
            // An empty, non-numeric or out-of-range size switches to reading until the stream
            // ends. Once set, the flag stays on for every later file of this command. Negative
            // numbers still parse and are returned as they are.
            file_size = int.Parse(file_size_string);
        }
        catch (Exception e) when (e is OverflowException or FormatException)
        {
            _logger.LogDebug("No byte counting, microsoft is sending wrong filesize");
            file_size = 0;
            NoByteCounting = true;
        }

        return file_size;
    }

    /// <summary>
    /// Loads the filename string from network stream
    /// </summary>
    /// <returns>The filename string</returns>
    private string LoadFileName()
    {
        string file_name = LoadStringFromNetworkStream('\n');
        if (file_name == string.Empty)
        {
            _logger.LogWarning("Filename is empty");
        }
        return file_name;
    }

    /// <summary>
    /// Loads the string of the queue name from network stream
    /// </summary>
    /// <returns>The queue name string</returns>
    private string LoadQueueName()
    {
        string queue = LoadStringFromNetworkStream('\n');
        if (queue == string.Empty)
        {
            _logger.LogWarning("Queue name is empty");
        }
        return queue;
    }

    /// <summary>
    /// Used to load and prepare the control file from network stream. Validates length. 
    /// </summary>
    /// <returns>The parsed LPD control file</returns>
    private LpdControlFile? LoadControlFile()
    {
        int file_size = LoadFileSize();
        string file_name = LoadFileName();

        _logger.LogDebug($"Receive control file {file_name} of size {file_size}");

        // Negative sizes and sizes above 10 MiB (10485760 bytes) are refused with a NAK before
        // anything is read. Sizes above 1 MiB are only logged.
        if (file_size < 0)
        {
            _logger.LogError("Control file size is negative don't accept file");
            SendNak();
            Exceptions.Add(new Exception("Controlfile size is negative"));
            Success = false;
            return null;
        }
        else if (file_size > 10 * 1024 * 1024)
        {
            _logger.LogError("Control file size is over 10 MiB don't accept file");
            SendNak();
            Exceptions.Add(new Exception("Controlfile size is over 10 MiB"));
            Success = false;
            return null;
        }
        else if (file_size > 1 * 1024 * 1024)
        {
            _logger.LogWarning("Control file size is over 1 MiB");
        }

        // The acknowledgement comes only after the size checks pass, and the client sends the
        // content only after it.
        SendAck();
        return new LpdControlFile(LoadStringFromNetworkStream(file_size));
    }

    /// <summary>
    /// Used to load and prepare the date file from network stream.
    /// The filepath must be set and validate before this function. 
    /// </summary>
    private void LoadDataFile(PrintJob printJob)
    {
        // The target path comes from the job, so the job passed in must already carry the values
        // the path depends on.
        string path = _configService.GetDataFilePath(printJob);

        int file_size = LoadFileSize();
        string file_name = LoadFileName();

        _logger.LogDebug($"Receive datafile file {file_name} of size {file_size} (no bytecounting is {NoByteCounting.ToString()})");

        // Refusing before the acknowledgement leaves the existing file untouched. The exception
        // reaches LoadFiles, which answers 3 and ends the command.
        if (File.Exists(path))
        {
            throw new Exception($"Could not store data to {path}. File already exists");
        }

        SendAck();

        using (FileStream fs = new FileStream(path, FileMode.Create))
        {
            int byte_count_length;

            if (!NoByteCounting)
            {
                while (file_size > 0)
                {
                    byte_count_length = NetStream.Read(Buffer, 0, BufferSize);
                    // The client closed the connection before it sent the announced size.
                    if (byte_count_length == 0)
                    {
                        break;
                    }
                    // The content is followed by a zero byte that is not counted in the announced
                    // size. With size 10 and a single read of 11 bytes, file_size becomes -1 and
                    // 10 bytes are written.
                    file_size -= byte_count_length;
                    if (file_size < 0)
                    {
                        byte_count_length--; //remove trailing 0 from end of file
                    }

                    fs.Write(Buffer, 0, byte_count_length);
                }
            }
            else
            {
                _logger.LogInformation("No bytecounting file handler");
                int all_count = 0;
                int count;
                // This reads until the client closes its side, so afterwards no further subcommand
                // can be read.
                while ((count = NetStream.Read(Buffer, 0, BufferSize)) > 0)
                {
                    all_count += count;
                    fs.Write(Buffer, 0, count);
                }
                _logger.LogDebug("No bytecounting file size " + all_count + " bytes");
            }
        }

        // A data file that came before its control file has no job yet: it is checked once the
        // control file names the job.
        if (printJob.UserName == null)
        {
            return;
        }

        // A job counts as complete only if its data ends with the UEL sequence. Otherwise it is
        // marked deleted, and either way the service is notified.
        if (!CheckEndSequence(path))
        {
            _logger.LogDebug("Could not find end sequence -> delete file");
            printJob.State = PrintJobState.DELETED;
        }
        else
        {
            _logger.LogDebug("Datafile is complete");
            printJob.State = PrintJobState.QUEUED;
        }

        _printJobService.NotifyPrintJobUpdated(printJob);
    }

    /// <summary>
    /// Verify if the end of the datafile contains a UEL command
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns>Returns if the end sequence could be found</returns>
    private bool CheckEndSequence(string filePath)
    {
        string endCharArr = "\u001B%-12345X"; //Universal Exit Language command
        // Only the last 1024 bytes are checked. A 300-byte file is read whole from its start.
        int checkLength = 1024;

        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            if (fs.Length < checkLength)
            {
                checkLength = (int)fs.Length;
            }

            fs.Seek(-checkLength, SeekOrigin.End);
            byte[] buffer = new byte[checkLength];

            fs.Read(buffer, 0, checkLength);
            // The escape sequence is plain ASCII, so it decodes the same under any
            // ASCII-compatible encoding.
            string textEnd = Encoding.Default.GetString(buffer);

            // Only whitespace may follow the UEL sequence at the end of the data.
            string pattern = Regex.Escape(endCharArr) + @"\s*$";

            if (Regex.IsMatch(textEnd, pattern))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Loads all files of the LPD printjob command and initialize driver
    /// </summary>
    /// <param name="queue">The queue name from the lpd command</param>
    private void LoadFiles(string queue)
    {
        var command = new byte[1];
        _logger.LogDebug("Loading printjob files");

        PrintJob? printJob = null;
        // The protocol lets the data file come before the control file: it is then received under
        // a job of its own, whose file the job that the control file names takes over.
        PrintJob? dataFileJob = null;

        // The loop ends only once a job exists and has left SPOOLING, which happens when its data
        // file has been checked. It also ends on stream end or any refusal.
        while (printJob == null || printJob.State == PrintJobState.SPOOLING)
        {
            // A zero-byte read means the client closed the connection. Whatever was received so
            // far is left as it is.
            if (NetStream.Read(command, 0, 1) == 0)
            {
                return;
            }
            _logger.LogDebug("LPR Command: " + BitConverter.ToString(command));

            switch (command[0])
            {
                case 0x02: //Load controlfile
                    var controlFile = LoadControlFile();
                    if (controlFile == null)
                    {
                        return;
                    }
                    // A control file without an H or P line gets reply 3, and no job is created
                    // for it.
                    if (String.IsNullOrEmpty(controlFile.MachineName))
                    {
                        _logger.LogError("No MachineName found in print job");
                        Send(3);
                        return;
                    }
                    if (String.IsNullOrEmpty(controlFile.UserName))
                    {
                        _logger.LogError("No UserName found in print job");
                        Send(3);
                        return;
                    }

                    _logger.LogDebug("Received print job from '{machineName}' / '{userName}'", controlFile.MachineName, controlFile.UserName);

                    // The job is registered with the service before the control file is
                    // acknowledged.
                    printJob = new PrintJob(queue, controlFile);
                    _printJobService.Add(printJob, true);

                    SendAck();
                    // Data received earlier is moved to the path of the job the control file
                    // names, then checked and its state published like a normally ordered job.
                    if (dataFileJob != null)
                    {
                        var path = _configService.GetDataFilePath(printJob);
                        File.Move(_configService.GetDataFilePath(dataFileJob), path);
                        printJob.State = CheckEndSequence(path) ? PrintJobState.QUEUED : PrintJobState.DELETED;
                        _printJobService.NotifyPrintJobUpdated(printJob);
                    }
                    break;

                case 0x03: //Load datafile
                    try
                    {
                        // With no job yet, a placeholder job with a null UserName receives the
                        // data, so LoadDataFile skips the end check. The placeholder is kept for
                        // the move in the control-file branch.
                        LoadDataFile(printJob ?? (dataFileJob = new PrintJob()));
                        // This second acknowledgement confirms the received content, after the one
                        // that accepted the size and name.
                        SendAck();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Could not load data file:");
                        Send(3);
                        return;
                    }
                    break;

                default:
                    // Unknown subcommands are only logged, and the loop reads the next byte.
                    _logger.LogWarning($"Unknown LPR sub command received {(char)command[0]}");
                    break;
            }

            if (printJob == null)
            {
                _logger.LogWarning("No printjob received");
            }
            else if (NetStream.DataAvailable)
            {
                _logger.LogWarning("More data available");
            }
        }
    }

    public override void execute()
    {
        // The queue name is acknowledged before any subcommand is read, since the client waits for
        // it.
        var queue = LoadQueueName();
        _logger.LogDebug("QUEUE: " + queue);

        SendAck();

        LoadFiles(queue);
    }
}

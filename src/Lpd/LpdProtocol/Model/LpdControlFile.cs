namespace PrintServer.Lpd.LpdProtocol.Model;

/// <summary>
/// The control file for a LPD spooling job
/// https://docs.microsoft.com/en-us/openspecs/windows_protocols/MS-LPDSP/13001d2b-ab2f-4f5b-bba8-73b915464512
/// </summary>
public class LpdControlFile
{
    public string? MachineName { get; private set; }
    public string? UserName { get; private set; }
    public string? JobName { get; private set; }
    public string? FileName { get; private set; }

    private string? DataFileName { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="content"></param>
    public LpdControlFile(string content)
    {
        ExtractDataFromContent(content);
    }

    private void ExtractDataFromContent(string content)
    {
        // Empty lines are dropped, so every remaining line has at least one character for line[0].
        string[] lines = content.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            // The first character selects the field and the rest is its value. Unknown commands
            // are ignored, and a repeated command keeps the value of its last line.
            var command = line[0];
            switch (command)
            {
                case 'H': //Hostname
                    string v = line.Substring(1, line.Length - 1);
                    // Host names longer than 16 characters are cut. A 20-character name keeps its
                    // first 16.
                    if (v.Length > 16)
                    {
                        v = v.Substring(0, 16);
                    }
                    MachineName = v;
                    break;
                case 'N': //Filename for printing\ data file's original name on the source host
                    FileName = line.Substring(1, line.Length - 1);
                    break;
                case 'P': //User Identification
                    UserName = line.Substring(1, line.Length - 1);
                    break;
                case 'J': //Job Name
                    JobName = line.Substring(1, line.Length - 1);
                    break;
                case 'U': //Unlink data file
                    DataFileName = line.Substring(1, line.Length - 1);
                    break;
            }
        }
    }
}

using System.Text;
using System.Text.RegularExpressions;
using PrintServer.Model;

namespace PrintServer.Services;

public class PjlHeaderService : IPjlHeaderService
 {
     /// <summary>
     /// Parses the PJL header of a print job file.
     /// </summary>
     /// <param name="path">The path to the print job file.</param>
     /// <returns>A dictionary containing the parsed PJL header.</returns>
     public Dictionary<string, string> ParsePjlHeader(string path)
    {
        // Maps PJL SET/ENTER keys to values; of a key set twice, the later value stands.
        var replacements = new Dictionary<string, string>();

        var regex = new Regex("@PJL (?'command'SET|ENTER|COMMENT)(\\s(?'key'.*?)?\\s?=\\s?[\\\"]?(?'value'[^\\\"]*)[\\\"]?)?");
        using var reader = new StreamReader(path);
        // skip first line with '%-12345X'
        reader.ReadLine();
        while (true)
        {
            var line = reader.ReadLine();
            if (line == null)
            {
                break; // EOF
            }
            Match match = regex.Match(line);

            if (!match.Success)
            {
                // Reading stops at the first line that is not PJL, so data after the header is
                // never scanned.
                break; // abort if not a header line anymore
            }
            else if (match.Groups["command"].Value != "COMMENT")
            {
                replacements[match.Groups["key"].Value] = match.Groups["value"].Value;
            }
        }

        reader.Close();
        return replacements;
    }
   /// <summary>
    /// Replaces PJL headers in a print job with the specified replacements.
    /// </summary>
    /// <param name="isPdf">Indicates whether the print job is a PDF file.</param>
    /// <param name="dataFilePath">The path to the data file of the print job.</param>
    /// <param name="tmpFilePath">The path to the temporary file where the replaced data will be written.</param>
    /// <param name="replacements">The list of replacements to be applied.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The path to the data file with replaced headers.</returns>
    public string Replace(bool isPdf, string dataFilePath, string tmpFilePath, List<PjlReplacement> replacements, CancellationToken? token = null)
    {
        // The tmp file is removed first, because OpenWrite does not truncate and old bytes would
        // stay behind.
        if (File.Exists(tmpFilePath))
        {
            File.Delete(tmpFilePath);
        }

        using var dataFile = File.OpenRead(dataFilePath);
        using var binaryDataFile = new BinaryReader(dataFile);
        using var tmpFile = File.OpenWrite(tmpFilePath);
        using var binaryTmpFile = new BinaryWriter(tmpFile);

        Encoding encoding = Encoding.UTF8;
        if (isPdf)
        {
            // pdf header must be primary set
            var pendingReplacements = replacements.FindAll(replacement => !replacement.IsProcessed && replacement.AppendIfNotFound);
            foreach (var replacement in pendingReplacements)
            {
                binaryTmpFile.Write(encoding.GetBytes(replacement.Replacement));
                binaryTmpFile.Write('\n');
                replacement.IsProcessed = true;
            }

            // no need to look for then actual pdf contents...just append
            binaryTmpFile.Write(binaryDataFile.ReadBytes((int)(binaryDataFile.BaseStream.Length - binaryDataFile.BaseStream.Position)));
        }
        else
        {
            var regex = new Regex("@PJL (?'command'SET|ENTER|COMMENT)(\\s(?'key'.*?)?\\s?=\\s?[\\\"]?(?'value'[^\\\"]*)[\\\"]?)?");

            bool passThrough = false;
            var lineCount = 0;
            while (binaryDataFile.BaseStream.Position < binaryDataFile.BaseStream.Length && (token == null || !token.Value.IsCancellationRequested))
            {
                bool lineStartsWithAtSign = false;
                var rawLine = new List<byte>();
                byte currentByte;

                // Lines are split on LF only, so a CR stays in the line and is written back as it
                // was.
                while (binaryDataFile.BaseStream.Position < binaryDataFile.BaseStream.Length && (currentByte = binaryDataFile.ReadByte()) != 0x0A)
                {
                    rawLine.Add(currentByte);
                }

                string line = encoding.GetString(rawLine.ToArray());

                // Once the first non-header line is seen, all later bytes are copied as they are.
                if (passThrough)
                {
                    binaryTmpFile.Write(rawLine.ToArray());
                    binaryTmpFile.Write('\n');
                    continue;
                }

                // Add headers that must be on the very top
                foreach (var replacement in replacements.Where(replacement => replacement.Regex.IsMatch(line)))
                {
                    // hack to allow PJL comments - they must be ignored
                    if (replacement.Replacement != "")
                    {
                        binaryTmpFile.Write(encoding.GetBytes(replacement.Replacement));
                        binaryTmpFile.Write('\n');
                    }
                    replacement.IsProcessed = true;
                    lineStartsWithAtSign = true;
                }

                lineCount += 1;


                // The first line (the UEL) and every PJL line end up in the header section.
                if (regex.IsMatch(line) || lineCount == 1)
                {
                    // Write original header!
                    if (!lineStartsWithAtSign)
                    {
                        binaryTmpFile.Write(rawLine.ToArray());
                        binaryTmpFile.Write('\n');
                    }
                    continue;
                }

                // Add headers that have to be behind the escape command
                var pendingReplacements = replacements.FindAll(replacement => !replacement.IsProcessed && replacement.AppendIfNotFound);
                foreach (var replacement in pendingReplacements)
                {
                    binaryTmpFile.Write(encoding.GetBytes(replacement.Replacement));
                    binaryTmpFile.Write('\n');
                    replacement.IsProcessed = true;
                }

                binaryTmpFile.Write(rawLine.ToArray());
                // A LF is always written after each line, so a file without a final newline gains
                // one.
                binaryTmpFile.Write('\n');
                passThrough = true;
            }
        }

        binaryDataFile.Close();
        dataFile.Close();
        binaryTmpFile.Close();
        tmpFile.Close();

        // The data file path is returned as it is; the rewritten output sits in tmpFilePath.
        return dataFilePath;
    }
}

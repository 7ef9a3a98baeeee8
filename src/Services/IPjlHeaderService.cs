/*
 * Reads a PJL header from a file into name/value pairs and rewrites job files with PjlReplacement
 * entries; the dictionary is the type that IPrintSettingsService.Transpose accepts.
 */
using PrintServer.Model;
using System.Collections.Generic;
using System.Threading;

namespace PrintServer.Services
{

  public interface IPjlHeaderService
  {

    Dictionary<string, string> ParsePjlHeader(string path);

    /// <summary>
    /// Takes a data file path and a tmp file path, the pair that IConfigService builds per job;
    /// token is nullable and defaults to null.
    /// </summary>
    string Replace(bool isPdf, string dataFilePath, string tmpFilePath, List<PjlReplacement> replacements, CancellationToken? token = null);
  }
}

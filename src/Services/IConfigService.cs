/*
 * Holds server settings: the cloud config and its state, limits on parallel uploads and requests,
 * upload chunk size, cloud and IPP timeouts, text encoding and flags. It also saves and loads
 * print jobs and metadata and builds each job's file paths.
 */
using PrintServer.Cloud;
using PrintServer.Model;
using System;
using System.Text;
using System.Threading.Tasks;
using static PrintServer.Services.ConfigService;

namespace PrintServer.Services
{

  public interface IConfigService
  {

    CloudConfig Config { get; }

    IServiceProvider ServiceProvider();

    ConfigState State { get; set; }


    string CloudConfigApi { get; }

    string ConfigSavePath { get; }

    int MaxParallelUploads { get; }

    int MaxParallelRequests { get; }

    int UploadChunkSize { get; set; }

    int CloudTimeout { get; set; }

    int IppTimeout { get; set; }

    bool MultiUserMode { get; set; }

    Encoding Encoding { get; }

    bool PublicLpd { get; }

    void LoadFromCloud();

    Task Init();

    void Save();

    /// <summary>
    /// The Save overloads cover the whole config, one print job, or metadata written into a given
    /// folder.
    /// </summary>
    void Save(PrintJob printJob);

    void Save(MetaData data, string folder);

    PrintJob LoadPrintJob(string path);

    MetaData LoadMetaData(string path);

    /// <summary>
    /// Each job has three paths, for its data, tmp and meta files; LoadPrintJob and LoadMetaData
    /// take a path back.
    /// </summary>
    string GetDataFilePath(PrintJob printJob);

    string GetTmpFilePath(PrintJob printJob);

    string GetMetaFilePath(PrintJob printJob);
  }
}

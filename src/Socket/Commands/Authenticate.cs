/*
 * Authenticates a socket connection from a machine name, user name and access token. It makes sure
 * the configuration is loaded from the cloud, then parses and verifies the token, and still lets
 * an expired token through in offline mode. It refuses a second session for the same user name
 * and, in single-user mode, for any other user. It stores the token's customer id and prepares the
 * per-user folder and its metadata under a lock. Only at the end does it copy the names, job
 * configuration and token onto the connection.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrintServer.Cloud;
using PrintServer.Model;
using PrintServer.Services;

namespace PrintServer.Socket.Commands;

public class Authenticate : AbstractCommand<AuthenticateRequest, AuthenticateResponse>
{
    private readonly ILogger<Authenticate> _logger;
    private readonly IConfigService _configService;
    private readonly IConnectionManager _connectionManager;
    private readonly ICloudService _cloudService;

    public Authenticate(ILogger<Authenticate> logger, IConfigService configService, IConnectionManager connectionManager, ICloudService cloudService)
    {
        _logger = logger;
        _configService = configService;
        _connectionManager = connectionManager;
        _cloudService = cloudService;
    }

    public override void Execute(
        Request<AuthenticateRequest> request,
        Response<AuthenticateResponse> response)
    {
        // Null becomes empty, and the name is lowercased and cut to 16 characters;
        // "MyLongMachineName123" (20 characters) is stored as "mylongmachinenam".
        var machineName = (request.Data.MachineName ?? "").ToLower();
        if (machineName.Length > 16) 
        {
            machineName = machineName[..16];
        }

        // Because null was already turned into empty, this one check catches both; a name made
        // only of spaces is not rejected.
        if (string.IsNullOrEmpty(machineName))
        {
            throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_BAD_REQUEST);
        }
        if (string.IsNullOrEmpty(request.Data.UserName))
        {
            throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_BAD_REQUEST);
        }

        _logger.LogDebug($"Authenticate '{machineName}' / '{request.Data.UserName}'");
        if (request.Data.PrintJobConfiguration != null)
        {
            _logger.LogDebug("Configure print jobs " + JsonSerializer.Serialize(request.Data.PrintJobConfiguration));
        }

        // The first authentication in INITIAL state loads the configuration synchronously. If the
        // state is still INITIAL afterwards, no token can be checked and the request fails.
        if (_configService.State == ConfigService.ConfigState.INITIAL)
        {
            _configService.LoadFromCloud();
        }

        if (_configService.State == ConfigService.ConfigState.INITIAL)
        {
            throw new CustomException("connection_error",  ErrorCode.LPD_SERVER_AUTHENTICATION_FAILED_NO_PUBLIC_KEY);
        }
        // In OFFLINE state authentication goes on with what is already loaded, while a
        // fire-and-forget reload runs whose outcome is neither awaited nor observed.
        if (_configService.State == ConfigService.ConfigState.OFFLINE)
        {
            // in background try to load again
            Task.Run(() => { _configService.LoadFromCloud(); });
        }

        JWT jwt;
        try
        {
            // A token that cannot even be parsed is reported as corrupted, with the parsing
            // exception kept as the inner exception.
            jwt = new JWT(_configService, request.Data.AccessToken);
        }
        catch (Exception e)
        {
            throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_TOKEN_CORRUPTED, e);
        }

        try
        {
            // Success clears any earlier offline flag. A bad signature is rejected, but a lifetime
            // or expiry failure still admits the user in offline mode; any other exception
            // propagates out of Execute as thrown.
            jwt.VerifyToken(true, true);
            request.Connection.OfflineMode = false;
        }
        catch (Microsoft.IdentityModel.Tokens.SecurityTokenInvalidSignatureException)
        {
            throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_TOKEN_INVALID);
        }
        catch (Microsoft.IdentityModel.Tokens.SecurityTokenInvalidLifetimeException)
        {
            // Both branches flag the connection offline. Only the first expired token switches the
            // shared config state to OFFLINE, and from then on every later Authenticate starts a
            // background reload.
            if (_configService.State == ConfigService.ConfigState.OFFLINE)
            {
                // already set to offline mode, don't renew again
                request.Connection.OfflineMode = true;
            }
            else
            {
                _configService.State = ConfigService.ConfigState.OFFLINE;
                request.Connection.OfflineMode = true;
            }
        }
        catch (Microsoft.IdentityModel.Tokens.SecurityTokenExpiredException)
        {
            if (_configService.State == ConfigService.ConfigState.OFFLINE)
            {
                // already set to offline mode, don't renew again
                request.Connection.OfflineMode = true;
            }
            else
            {
                _configService.State = ConfigService.ConfigState.OFFLINE;
                request.Connection.OfflineMode = true;
            }
        }

        // Another authenticated connection under this user name is accepted only if its token has
        // the same user id. So the same account can reconnect, but a different account cannot take
        // the name.
        var authenticatedConnection = _connectionManager.GetAuthenticatedByUser(request.Data.UserName, false);
        if (authenticatedConnection != null && authenticatedConnection.Token.UserId != jwt.UserId)
        {
            throw new CustomException("session_already_active", ErrorCode.LPD_SERVER_ACTIVE_SESSION);
        }

        // In single-user mode, any authenticated connection with a different user id blocks this
        // one. The event goes out in the background with the existing session's token, and the
        // error is thrown without waiting for it; a failed send only logs a warning.
        if (!_configService.MultiUserMode)
        {
            var alreadyAuthenticated = _connectionManager.GetSingleAuthenticated();
            if (alreadyAuthenticated != null && alreadyAuthenticated.Token.UserId != jwt.UserId)
            {
                Task.Run(() =>
                {
                    var token = alreadyAuthenticated.Token?.Token;
                    _cloudService.CreateEvent(
                        "Other user already logged in single user mode",
                        ErrorCode.LPD_SERVER_SINGLE_USER_MODE_ACTIVE_SESSION,
                        $"User {alreadyAuthenticated.UserName} is already logged in single user mode",
                        token);
                }).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.LogWarning("Could not create event");
                    }
                });
                throw new CustomException("session_already_active", ErrorCode.LPD_SERVER_SINGLE_USER_MODE_ACTIVE_SESSION);
            }
        }

        try
        {
            // The customer id is saved when none is stored or it differs from the token's. A
            // FormatException from this step is reported as a missing customer.
            if (_configService.Config.CustomerId == null || _configService.Config.CustomerId != jwt.CustomerId)
            {
                _configService.Config.CustomerId = jwt.CustomerId;
                _configService.Save();
            }
        }
        catch (FormatException)
        {
            throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_NO_CUSTOMER);
        }

        // create user folder if not exists, else delete it and create
        lock (_connectionManager)
        {
            // The lock on the connection manager stops two authentications from running this
            // folder setup at the same time. The folder is named after the token's user id, under
            // ConfigSavePath.
            var userDirectory = Path.Combine(_configService.ConfigSavePath, jwt.UserId.ToString());

            MetaData metaData;
            // If the stored metadata cannot be loaded, the folder and all its contents are deleted
            // and recreated with empty metadata; failing to clear it aborts authentication.
            if (Directory.Exists(userDirectory))
            {                
                try
                {
                    metaData = _configService.LoadMetaData(userDirectory);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Could not load metadata");
                    try
                    {
                        _logger.LogWarning("Clear " + userDirectory);
                        // delete content folder
                        Directory.Delete(userDirectory, true);
                        // and create folder again
                        Directory.CreateDirectory(userDirectory);
                        metaData = new MetaData();
                    }
                    catch (Exception exception)
                    {
                        throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_COULD_NOT_CLEAR_USER_FOLDER, exception);
                    }
                }
            }
            else
            {
                try
                {
                    _logger.LogInformation("Create " + userDirectory);
                    Directory.CreateDirectory(userDirectory);
                    metaData = new MetaData();
                }
                catch (Exception exception)
                {
                    throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_COULD_NOT_CREATE_USER_FOLDER, exception);
                }
            }

            // save user info
            metaData.MachineName = machineName;
            // The names are rewritten on every login, replacing those of the previous one. A
            // failure to save the metadata reports the same error as a failure to create the
            // folder.
            metaData.UserName = request.Data.UserName;

            try
            {
                _configService.Save(metaData, userDirectory);
            }
            catch (Exception e)
            {
                throw new CustomException("authentication_failed", ErrorCode.LPD_SERVER_COULD_NOT_CREATE_USER_FOLDER, e);
            }
        }

        // Names, job configuration and token reach the connection only after every check and the
        // folder setup have succeeded. Once Token is set, ValidateAuthenticated passes in the
        // other commands.
        request.Connection.MachineName = machineName;
        request.Connection.UserName = request.Data.UserName;
        request.Connection.PrintJobConfiguration = request.Data.PrintJobConfiguration;
        request.Connection.Token = jwt;
        // TokenExpired is true when the client was admitted with an expired token, that is, in
        // offline mode.
        response.Data = new AuthenticateResponse { TokenExpired = request.Connection.OfflineMode };
    }
}

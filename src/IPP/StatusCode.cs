namespace PrintServer.IPP;

/// <summary>
/// IPP status-code values (RFC 8011, 4.1.6) that the service answers with.
/// </summary>
public static class StatusCode
{
    public const short SuccessfulOk = 0x0000;
    public const short SuccessfulOkIgnoredOrSubstitutedAttributes = 0x0001;
    public const short ClientErrorBadRequest = 0x0400;
    public const short ClientErrorNotAuthorized = 0x0403;
    public const short ClientErrorNotPossible = 0x0404;
    public const short ClientErrorNotFound = 0x0406;
    public const short ClientErrorAttributesOrValuesNotSupported = 0x040B;
    public const short ServerErrorOperationNotSupported = 0x0501;
}

/// <summary>
/// IPP operation-id values (RFC 8011, 5.4.15) of the operations the service knows.
/// </summary>
public static class IppOperation
{
    public const short PrintJob = 0x0002;
    public const short ValidateJob = 0x0004;
    public const short CancelJob = 0x0008;
    public const short GetJobAttributes = 0x0009;
    public const short GetJobs = 0x000A;
    public const short GetPrinterAttributes = 0x000B;
}

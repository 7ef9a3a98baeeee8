namespace PrintServer.IPP.Model.DTO;

/// <summary>
/// Width and height of a medium in hundredths of a millimetre.
/// </summary>
public class MediaSize
{
    public int XDimension { get; init; }
    public int YDimension { get; init; }
}

public class MediaDetails
{
    public MediaSize MediaSize { get; init; } = null!;
    public string MediaType { get; init; } = null!;
}

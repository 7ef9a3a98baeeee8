/*
 * Printer attribute group; GetGroupTag returns its fixed tag, 4.
 */
namespace PrintServer.IPP.Model.Attributes;

public class PrinterAttributesGroup : AbstractAttributeGroup
{
    internal const int TAG = 4;

    public override int GetGroupTag()
    {
        return TAG;
    }
}

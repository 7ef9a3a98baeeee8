/*
 * Job attribute group; GetGroupTag returns its fixed tag, 2.
 */
namespace PrintServer.IPP.Model.Attributes;

public class JobAttributesGroup : AbstractAttributeGroup
{
    internal const int TAG = 2;

    public override int GetGroupTag()
    {
        return TAG;
    }
}

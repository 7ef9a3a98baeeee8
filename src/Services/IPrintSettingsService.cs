/*
 * Converts print settings between PJL, IPP and IWS forms and applies policies to them.
 */
using PrintServer.Cloud.Model;
using PrintServer.IPP.Model.Attributes;
using PrintServer.Model;
using System.Collections.Generic;

namespace PrintServer.Services
{

  public interface IPrintSettingsService
  {

    PrintSettings Transpose(Dictionary<string, string> pjlHeaderDict);

    IwsPrintSettings Transpose(IppPrintSettings ippPrintSettings);

    /// <summary>
    /// replacements is an ICollection, so the method can add to it; a List&lt;PjlReplacement&gt;
    /// passed here also fits IPjlHeaderService.Replace.
    /// </summary>
    void Apply(IwsPrintSettings iwsPrintSettings,
      JobAttributesGroup jobAttributesGroup,
      ICollection<PjlReplacement> replacements);

    IwsPrintSettings ApplyPolicy(IwsPrintSettings iwsPrintSettings, Policy printPolicy);

    IppPrintMetadata ToIppPrintMetadata(IAttributeGroup operationsAttributeGroup, IAttributeGroup jobAttributesGroup);
  }
}

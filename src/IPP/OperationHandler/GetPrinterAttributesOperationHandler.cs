/*
 * Answers the IPP Get-Printer-Attributes operation with a fixed description of a single printer.
 * Handle echoes the request's charset and language attributes, then builds two groups from the
 * same requested-attributes list. UnsupportedAttributesGroup reports requested names outside the
 * known set. PrinterAttributesGroup resolves the known names from SupportedAttributesMap, expands
 * the printer-description and job-template group names, and adds media collections built by
 * MediaCol. Whether the unsupported group is empty decides the status code, and every table is
 * rebuilt on each call, so nothing is kept between requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.DTO;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using PrintServer.IPP.Model.Types.String;

namespace PrintServer.IPP.OperationHandler;

/// <summary>
/// <see href="https://datatracker.ietf.org/doc/html/rfc8011#section-4.2.5">Get-Printer-Attributes Operation</see>
/// </summary>
public class GetPrinterAttributesOperationHandler : IIppOperationHandler
{
    /// <summary>
    /// Only the operation code is checked, so this handler claims every Get-Printer-Attributes
    /// request whatever its attributes.
    /// </summary>
    public bool Supports(Request request)
    {
        return request.Operation.Value.Equals(IppOperation.GetPrinterAttributes);
    }

    public Task<Response> Handle(Request request)
    {
        // The null-forgiving operators assume the request carries both attributes; their values
        // are copied back unchanged so the reply uses the caller's charset and language.
        var operationAttributesGroup = new OperationsAttributesGroup()
            .AddAttribute(request.OperationsAttributesGroup.FindAttribute("attributes-charset")!)
            .AddAttribute(request.OperationsAttributesGroup.FindAttribute("attributes-natural-language")!);

        // The two groups are built independently from the same request, so their order here does
        // not matter; each reads requested-attributes and the attribute map on its own.
        var unsupportedAttributesGroup = UnsupportedAttributesGroup(request);

        var printerAttributesGroup = PrinterAttributesGroup(request);

        // Unsupported names are ignored: the reply says so in its status and the unsupported group,
        // and the printer attributes group is filled with the names that are known.
        var status = unsupportedAttributesGroup.Length() != 0
            ? StatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes
            : StatusCode.SuccessfulOk;

        // Version and request id are echoed from the request so the client can match the reply to
        // its request; the printer attributes go in as the attribute groups and the unsupported
        // group is passed separately.
        var response = new Response(request.Version, new SignedShort { Value = status }, request.RequestId,
            operationAttributesGroup, attributeGroups: printerAttributesGroup, unsupportedAttributesGroup: unsupportedAttributesGroup);

        // All work above is synchronous, so the finished response is wrapped in an already
        // completed task.
        return Task.FromResult(response);
    }

    /// <summary>
    /// Lists requested names the handler cannot answer, checking only the first value for the
    /// special cases: with ["all", "foo"] the first value is "all", so nothing is reported even
    /// though "foo" is unknown.
    /// </summary>
    private static UnsupportedAttributesGroup UnsupportedAttributesGroup(Request request)
    {
        var unsupportedGroup = new UnsupportedAttributesGroup();

        var requestedAttributes = request.OperationsAttributesGroup.FindAttribute("requested-attributes")
            ?.Types.Select(type => type.GetValue()).ToArray();

        // An absent attribute and one with no values both leave this null, which counts as asking
        // for everything.
        var requestedValue = requestedAttributes?.FirstOrDefault();
        
        if (requestedValue == "none" || requestedValue == "all" || requestedValue == null)
        {
            return unsupportedGroup;
        }

        // The four appended names are accepted without being map keys because
        // PrinterAttributesGroup handles them itself, either as collections or as group names that
        // expand into other names.
        var supportedAttributes = SupportedAttributesMap().Keys.ToArray()
            .Append("media-col-database")
            .Append("media-col-default")
            .Append("printer-description")
            .Append("job-template");

        // Except treats both sides as sets, so duplicates collapse: ["printer-name", "foo", "foo"]
        // yields just ["foo"].
        var unsupportedAttributes = requestedAttributes?.Except(supportedAttributes).ToArray();

        // The null-conditional compare is false when the array is null, but requestedAttributes
        // cannot be null past the early return above, so this catches only the
        // everything-supported case.
        if (unsupportedAttributes?.Length == 0)
        {
            return unsupportedGroup;
        }

        // The unknown names are sent back under the requested-attributes name, one value per name.
        unsupportedGroup.AddAttribute(AttributeResolver.Resolve("requested-attributes", unsupportedAttributes!.ToList()));
        
        return unsupportedGroup;
    }

    /// <summary>
    /// Resolves the requested names into printer attributes: "none" anywhere yields an empty group,
    /// a missing, empty or "all" request yields the whole map, and otherwise the named attributes
    /// are returned with group names expanded.
    /// </summary>
    private static PrinterAttributesGroup PrinterAttributesGroup(Request request)
    {
        var printerAttributesGroup = new PrinterAttributesGroup();
        
        var requestedAttributes = request.OperationsAttributesGroup.FindAttribute("requested-attributes")
            ?.Types.Select(type => type.GetValue()).ToArray();
        
        // Unlike the unsupported check, "none" is looked for at any position, so ["printer-name",
        // "none"] still returns an empty group.
        if (requestedAttributes != null && requestedAttributes.Contains("none"))
        {
            return printerAttributesGroup;
        }

        // media-col-database is sent only when named explicitly; the "all" branch below does not
        // add it.
        if (requestedAttributes != null && requestedAttributes.Contains("media-col-database"))
        {
            var mediaDetailsList = MediaColDatabaseAttributes()
                .Select(MediaCol)
                .Cast<IType>()
                .ToList();
            printerAttributesGroup.AddAttribute(new CollectionAttribute("media-col-database", mediaDetailsList));
            
        }


        
        // A fresh map is built here, so printer-up-time is measured again rather than shared with
        // the unsupported check.
        var supportedAttributes = SupportedAttributesMap();

        // An empty or absent request and "all" anywhere in the list are treated alike; for ["all",
        // "printer-name"] the explicit name is dropped in favour of the full set.
        if (requestedAttributes == null || requestedAttributes.Length == 0 ||
            requestedAttributes.Contains("all"))
        {
            // Every map key plus media-col-default is requested, and media-col-default is the only
            // collection added on this path.
            requestedAttributes = [.. supportedAttributes.Keys, "media-col-default"];
        }
        else
        {
            // The group name itself stays in the array and is later skipped by the key check,
            // since it is not a map key.
            if (requestedAttributes.Contains("printer-description"))
            {
                requestedAttributes = requestedAttributes.Concat(PrinterDescriptionAttributes()).ToArray();
            }
            
            if (requestedAttributes.Contains("job-template"))
            {
                requestedAttributes = requestedAttributes.Concat(JobTemplateAttributes()).ToArray();
            }
        }
        
        // Distinct keeps the first occurrence of each name, so the reply order follows the request
        // order, with expanded group names after them.
        foreach (var attribute in requestedAttributes.Distinct())
        {
            // media-col-default is a collection, which AttributeResolver does not build: ISO A4.
            if (attribute == "media-col-default")
            {
                // Index 1 picks the second entry of the media table and wraps it as the single
                // value of the collection.
                printerAttributesGroup.AddAttribute(new CollectionAttribute("media-col-default", [MediaCol(MediaColDatabaseAttributes()[1])]));
                continue;
            }
            // A name listed twice, or brought in by both groups (such as sides-default), is added
            // once.
            if (!supportedAttributes.ContainsKey(attribute))
            {
                // Names from the expanded groups that the map lacks, such as pages-per-minute or
                // job-priority-default, are dropped silently and never reach the unsupported
                // group.
                continue;
            }
            
            // The indexer is safe here because the key check above skips any name the map lacks.
            var values = supportedAttributes[attribute];

            // AttributeResolver chooses how the name and its list of values become an attribute;
            // this method only supplies the pair.
            printerAttributesGroup.AddAttribute(AttributeResolver.Resolve(attribute, values));
        }

        return printerAttributesGroup;
    }

    /// <summary>
    /// The media-col value of one medium: its media-size and media-type.
    /// </summary>
    private static Collection MediaCol(MediaDetails mediaDetails)
    {
        // The size is its own nested collection of two integers, in the units stored in MediaSize.
        List<CollectionMember> xyDimensions =
        [
            new CollectionMember("x-dimension", new Integer(mediaDetails.MediaSize.XDimension)),
            new CollectionMember("y-dimension", new Integer(mediaDetails.MediaSize.YDimension))
        ];
        
        // The media-size collection and the media-type keyword together form one media-col value.
        List<CollectionMember> mediaDetailsMembers =
        [
            new CollectionMember("media-size", new Collection(xyDimensions)),
            new CollectionMember("media-type", new Keyword(mediaDetails.MediaType))
        ];
        
        // Each call builds new member lists, so values added to different attributes share no
        // mutable state.
        return new Collection(mediaDetailsMembers);
    }

    private static Dictionary<string, List<object>> SupportedAttributesMap()
    {
        // The UUID is sent only as printer-uuid, prefixed with the urn:uuid: scheme.
        var printerUuid = "435bbefb-e9b8-3d21-a364-511624393478";
        // Values are lists of plain objects of mixed types (strings, booleans, an int), one list
        // per attribute. printer-up-time is whole seconds since this process started, measured
        // when the map is built and truncated by the int cast.
        return new Dictionary<string, List<object>>
        {
            { "document-format-supported", ["application/pdf"] },
            { "document-format-preferred", ["application/pdf"] },
            { "document-format-default", ["application/pdf"] },
            { "ipp-versions-supported", ["2.0"] },
            { "uri-security-supported", ["none"] },
            { "uri-authentication-supported", ["none"] },
            { "charset-configured", ["utf-8"] },
            { "charset-supported", ["utf-8"] },
            { "compression-supported", ["none"] },
            { "generated-natural-language-supported", ["en"] },
            { "natural-language-configured", ["en"] },
            { "printer-up-time", [(int)(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds] },
            { "operations-supported", ["print-job", "validate-job", "cancel-job", "get-job-attributes", "get-jobs", "get-printer-attributes"] },
            { "mopria-certified", ["2.0"] },
            { "mopria_certified", ["2.0"] },
            { "printer-is-accepting-jobs", [true] },
            { "printer-firmware-name", ["VelveLia"] },
            { "printer-firmware-string-version", ["1.0"] },
            { "printer-uri-supported", [IppService.PrinterUri] },
            { "printer-name", ["VelveLia"] },
            { "printer-location", ["VelveLia"] },
            { "printer-info", ["VelveLia"] },
            { "printer-state", ["idle"] },
            { "printer-state-message", ["Printer ready"] },
            { "printer-state-reasons", ["none"] },
            { "printer-icons", ["https://velvelia.com/download/velvelia_printer_icon.png"] },
            { "printer-more-info", ["https://velvelia.com"] },
            { "printer-kind", ["cloud"] },
            { "printer-dns-sd-name", ["VelveLia"] },
            { "printer-make-and-model", ["VelveLia"] },
            { "printer-uuid", ["urn:uuid:" + printerUuid] },
            { "printer-device-id", ["MFG:VelveLia;MDL:VelveLia;CMD:PWG510;CLS:PRINTER;CID:VelveLia"] },
            { "urf-supported", ["CP1", "MT1-2-8-9-10-11", "PQ3-4-5", "RS300-600", "SRGB24", "OB9", "OFU0", "W8-16", "DEVW8-16", "DEVRGB24-48", "ADOBERGB24-48", "DM3", "FN3", "IS1-2", "V1.4"] },
            { "copies-supported", ["1:999"] },
            { "copies-default", ["1"] },
            { "media-supported", [
                "iso_a3_297x420mm", "iso_a4_210x297mm", "iso_a5_148x210mm", "iso_a6_105x148mm", "iso_b5_176x250mm", "iso_c4_229x324mm", "iso_c5_162x229mm", "iso_dl_110x220mm", 
                "jis_b4_257x364mm", "jis_b5_182x257mm", "jis_b6_128x182mm", "na_ledger_11x17in", "na_legal_8.5x14in", "na_letter_8.5x11in", "na_executive_7.25x10.5in", 
                "na_invoice_5.5x8.5in", "iso_sra3_320x450mm", "na_govt-legal_8x13in", "om_kai8_270x390mm", "om_kai16_195x270mm", "na_arch-b_12x18in", "om_a6card_105x148mm", 
                "na_monarch_3.875x7.5in", "na_number-10_4.125x9.5in", "jpn_chou3_120x235mm", "jpn_chou4_90x205mm", "om_you3_98x148mm", "jpn_you4_105x235mm", 
                "jpn_kaku1_270x382mm", "jpn_kaku2_240x332mm", "jpn_kaku3_216x277mm", "custom_max_12.5x18in", "custom_min_3.5x5.5in"
            ] },
            { "media-default", ["iso_a4_210x297mm"] },
            { "output-mode-supported", ["auto", "auto-monochrome", "monochrome", "color"] },
            { "output-mode-default", ["auto"] },
            { "sides-supported", ["one-sided", "two-sided-long-edge", "two-sided-short-edge"] },
            { "sides-default", ["one-sided"] },
            { "print-quality-supported", ["draft", "normal", "high"] },
            { "print-quality-default", ["normal"] },
            { "print-color-mode-supported", ["auto", "auto-monochrome", "monochrome", "color"] },
            { "color-supported", [true] },
            { "print-color-mode-default", ["auto"] },
            { "multiple-document-handling-supported", ["single-document", "separate-documents-uncollated-copies", "separate-documents-collated-copies", "single-document-new-sheet"] },
            { "print-scaling-supported", ["auto", "auto-fit", "fit", "none", "fill"] },
            { "print-scaling-default", ["auto"] },
            { "media-source-supported", ["auto", "by-pass-tray", "tray-1", "tray-2", "tray-3", "tray-4", "tray-5"] },
            { "media-source-default", ["auto"] },
            { "orientation-requested-supported", ["portrait", "landscape", "reverse-landscape", "reverse-portrait"] },
            { "orientation-requested-default", ["portrait"] },
            { "media-type-supported", ["auto", "stationery", "stationery-heavyweight", "stationery-lightweight", "envelope", "transparency", "stationery-colored", "tab-stock", "stationery-letterhead"] },
            { "finishings-supported", [
                "none", "staple", "punch", "staple-top-left", "staple-dual-left", "staple-dual-top", "punch-dual-left", "punch-dual-top", "punch-dual-right", 
                "punch-dual-bottom", "punch-triple-left", "punch-triple-top", "punch-triple-right", "punch-triple-bottom", "punch-quad-left", "punch-quad-top", "punch-quad-right", 
                "punch-quad-bottom", "fold-z", "fold-half", "fold-letter"
            ] },
            { "printer-resolution-supported", ["300:300:3", "600:600:3", "1200:1200:3"] },
            { "printer-resolution-default", ["300:300:3"] }
        };
    }

    /// <summary>
    /// Names that make up the printer-description group. Several of them, such as
    /// printer-current-time and queued-job-count, are not map keys, so asking for the group returns
    /// only the ones the map holds.
    /// </summary>
    private static List<string> PrinterDescriptionAttributes()
    {
        return new List<string>
        {
            "charset-configured",
            "charset-supported",
            "color-supported",
            "compression-supported",
            "document-format-default",
            "document-format-supported",
            "generated-natural-language-supported",
            "finishings-template-supported",
            "ipp-versions-supported",
            "job-impressions-supported",
            "multiple-document-handling-supported",
            "multiple-document-handling-default",
            "multiple-document-jobs-supported",
            "multiple-operation-time-out",
            "natural-language-configured",
            "operations-supported",
            "pages-per-minute",
            "pages-per-minute-color",
            "pdl-override-supported",
            "printer-current-time",
            "printer-icons",
            "printer-info",
            "printer-is-accepting-jobs",
            "printer-location",
            "printer-make-and-model",
            "printer-more-info",
            "printer-name",
            "printer-state",
            "printer-state-message",
            "printer-state-reasons",
            "printer-up-time",
            "printer-uri-supported",
            "queued-job-count",
            "uri-authentication-supported",
            "uri-security-supported"
        };
    }
    
    /// <summary>
    /// Names that make up the job-template group. Only those also present in SupportedAttributesMap
    /// produce attributes; the others, such as media-ready or number-up-default, are skipped in the
    /// resolve loop.
    /// </summary>
    private static List<string> JobTemplateAttributes()
    {
        return new List<string>
        {
            "copies-default",
            "copies-supported",
            "finishings-default",
            "finishings-supported",
            "job-hold-until-default",
            "job-hold-until-default",
            "job-hold-until-supported",
            "job-hold-until-supported",
            "job-priority-default",
            "job-priority-supported",
            "job-sheets-default",
            "job-sheets-supported",
            "media-default",
            "media-ready",
            "media-supported",
            "multiple-document-handling-default",
            "multiple-document-handling-supported",
            "number-up-default",
            "number-up-supported",
            "orientation-requested-default",
            "orientation-requested-supported",
            "pages-ranges-supported",
            "print-quality-default",
            "print-quality-supported",
            "printer-resolution-default",
            "printer-resolution-supported",
            "sides-default",
            "sides-supported"
        };
    }

    /// <summary>
    /// Media for media-col-database and media-col-default, each paired with the same media type.
    /// </summary>
    private static List<MediaDetails> MediaColDatabaseAttributes()
    {
        // Dimensions follow IPP media-size units of hundredths of a millimetre, so ISO A4 at 21000
        // by 29700 is 210 by 297 mm. The keys only label entries and are never sent.
        Dictionary<string, MediaSize> mediaData = new()
        {
            { "ISO A3", new MediaSize { XDimension = 29700, YDimension = 42000 } },
            { "ISO A4", new MediaSize { XDimension = 21000, YDimension = 29700 } },
            { "ISO A5", new MediaSize { XDimension = 14800, YDimension = 21000 } },
            { "ISO A6", new MediaSize { XDimension = 10500, YDimension = 14800 } },
            { "ISO B5", new MediaSize { XDimension = 17600, YDimension = 25000 } },
            { "ISO C4", new MediaSize { XDimension = 22900, YDimension = 32400 } },
            { "ISO C5", new MediaSize { XDimension = 16200, YDimension = 22900 } },
            { "ISO DL", new MediaSize { XDimension = 11000, YDimension = 22000 } },
            { "ISO SRA3", new MediaSize { XDimension = 32000, YDimension = 45000 } },
            { "JIS B4", new MediaSize { XDimension = 25700, YDimension = 36400 } },
            { "JIS B5", new MediaSize { XDimension = 18200, YDimension = 25700 } },
            { "JIS B6", new MediaSize { XDimension = 12800, YDimension = 18200 } },
            { "NA LEDGER", new MediaSize { XDimension = 27940, YDimension = 43180 } },
            { "NA LETTER", new MediaSize { XDimension = 21590, YDimension = 27940 } },
            { "NA LEGAL", new MediaSize { XDimension = 21590, YDimension = 35560 } },
            { "NA EXECUTIVE", new MediaSize { XDimension = 18415, YDimension = 26670 } },
            { "NA GOVT LEGAL", new MediaSize { XDimension = 20320, YDimension = 33020 } },
            { "NA ARCH-B", new MediaSize { XDimension = 30500, YDimension = 45700 } },
            { "NA MONARCH", new MediaSize { XDimension = 9843, YDimension = 19050 } },
            { "OM KAI8", new MediaSize { XDimension = 27000, YDimension = 39000 } },
            { "OM KAI16", new MediaSize { XDimension = 19500, YDimension = 27000 } },
            { "OM A6CARD", new MediaSize { XDimension = 10500, YDimension = 14800 } },
            { "JPN CHOU3", new MediaSize { XDimension = 12000, YDimension = 23500 } },
            { "JPN CHOU4", new MediaSize { XDimension = 9000, YDimension = 20500 } },
            { "OM YOU3", new MediaSize { XDimension = 9800, YDimension = 14800 } },
            { "JPN YOU4", new MediaSize { XDimension = 10500, YDimension = 23500 } },
            { "JPN KAKU1", new MediaSize { XDimension = 27000, YDimension = 38200 } },
            { "JPN KAKU2", new MediaSize { XDimension = 24000, YDimension = 33200 } },
            { "JPN KAKU3", new MediaSize { XDimension = 21600, YDimension = 27700 } },
        };

        // Only the sizes are kept and each gets media type "auto", so the list has one entry per
        // table row in the dictionary's enumeration order.
        return mediaData.Values.Select(dimensions => new MediaDetails { MediaSize = dimensions, MediaType = "auto" }).ToList();
    }
}

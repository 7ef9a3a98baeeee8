/*
 * Translates print options between three forms: key/value pairs parsed from a PJL header, IPP job
 * attributes, and an intermediate IwsPrintSettings object. It then writes the chosen settings back
 * out as IPP job attributes and as a list of PJL line replacements. A typical path reads incoming
 * IPP attributes with ToIppPrintMetadata, converts the resulting IppPrintSettings with Transpose,
 * optionally clamps them with ApplyPolicy, and finally pushes them out through Apply. Apply's
 * private helpers each add attributes to the caller's JobAttributesGroup and regex-based
 * PjlReplacement entries to the caller's collection. The codes produced by the Parse helpers
 * (TYPE1, LEFT1POINT, tray numbers 1 to 7 and so on) are the same codes the Apply helpers accept,
 * so both sides must change together.
 */
using Microsoft.Extensions.Logging;
using PrintServer.Cloud.Model;
using PrintServer.IPP;
using PrintServer.IPP.Exceptions;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Types;
using PrintServer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Attribute = PrintServer.IPP.Model.Attributes.Attribute;
using String = PrintServer.IPP.Model.Types.String;
using SignedInteger = PrintServer.IPP.Model.Types.SignedInteger;

namespace PrintServer.Services
{
    public class PrintSettingsService : IPrintSettingsService
    {
        private readonly ILogger<PrintSettingsService> _logger;
        /// <summary>
        /// Created by the constructor rather than injected; ParsePjlHeader is its only user here.
        /// </summary>
        private readonly PjlHeaderService _pjlHeaderService;

        public PrintSettingsService(ILogger<PrintSettingsService> logger)
        {
            _logger = logger;
            _pjlHeaderService = new PjlHeaderService();
        }

        /// <summary>
        /// Reads a dictionary of PJL SET keys and values into PrintSettings, with defaults when a
        /// key is absent: binding LEFT, orientation PORTRAIT, paper tray AUTO. Flags need specific
        /// values: staple is set by any FINISH value other than NONE, punch and duplex only by ON,
        /// toner save by TYPE1 or TYPE2, and grayscale only by GRAYSCALE. All value comparisons are
        /// exact, case-sensitive string matches.
        /// </summary>
        public PrintSettings Transpose(Dictionary<string, string> pjlHeaderDict)
        {
            var toStaple = pjlHeaderDict.TryGetValue("FINISH", out var stapleStr) && stapleStr != "NONE";
            var toPunch = pjlHeaderDict.TryGetValue("PUNCH", out var holepunchStr) && holepunchStr == "ON";

            var printSettings = new PrintSettings
                                {
                                    ToPunch = toPunch,
                                    ToStaple = toStaple,
                                    IsTonerSave = pjlHeaderDict.TryGetValue("TONERSAVE", out var tonerSaveStr) && tonerSaveStr is "TYPE1" or "TYPE2",
                                    Binding = pjlHeaderDict.TryGetValue("BINDING", out var bindingStr) ? bindingStr : "LEFT",
                                    IsGrayscale = pjlHeaderDict.TryGetValue("DRIVERCOLORSELECT", out var driverColorSelectStr) && driverColorSelectStr == "GRAYSCALE",
                                    IsDuplex = pjlHeaderDict.TryGetValue("DUPLEX", out var duplexStr) && duplexStr == "ON",
                                    Orientation = pjlHeaderDict.TryGetValue("ORIENTATION", out var orientationStr) ? orientationStr : "PORTRAIT",
                                    PaperTray = pjlHeaderDict.TryGetValue("MEDIASOURCE", out var mediaSourceStr) ? mediaSourceStr : "AUTO"
                                };

            // COPIES takes precedence over QTY; with neither, Copies keeps whatever PrintSettings
            // initializes it to. int.Parse throws FormatException on a non-numeric value and
            // OverflowException beyond the int range, so a malformed count fails the whole call.
            if (pjlHeaderDict.TryGetValue("COPIES", out var numOfSet))
            {
                printSettings.Copies = int.Parse(numOfSet);
            }
            else if (pjlHeaderDict.TryGetValue("QTY", out var qtyStr))
            {
                printSettings.Copies = int.Parse(qtyStr);
            }

            return printSettings;
        }

        /// <summary>
        /// Converts IPP-derived settings into IwsPrintSettings through local parse functions, each
        /// turning one IPP keyword into the code the Apply helpers expect.
        /// </summary>
        public IwsPrintSettings Transpose(IppPrintSettings ippPrintSettings)
        {
            // Anything other than the uncollated keyword, including a null MultiDocumentHandling,
            // counts as collated.
            bool? ParseCollate(IppPrintSettings ippSettings) => ippSettings.MultiDocumentHandling != "separate-documents-uncollated-copies";

            // A null Sides also yields true, so only an explicit one-sided disables duplex.
            bool? ParseDuplex(IppPrintSettings ippSettings) => ippSettings.Sides != "one-sided";

            bool? ParseGrayscale(IppPrintSettings ippSettings) => ippSettings.ColorMode is "monochrome" or "auto-monochrome";

            // Always NOSET; the input is not consulted.
            string ParseMediaWeight(IppPrintSettings ippSettings) => "NOSET";

            // Quality 3 and 4 become the two toner-save levels, and every other value gives OFF,
            // including 5, which ApplyTonerSave writes for OFF. This is the inverse of
            // ApplyTonerSave, where TYPE2 gives 3 and TYPE1 gives 4.
            string ParseTonerSave(IppPrintSettings ippSettings) =>
                ippSettings.Quality switch
                {
                    3 => "TYPE2",
                    4 => "TYPE1",
                    _ => "OFF"
                };

            // Maps IPP media-source keywords to tray numbers 1 to 7, the range ApplyPaperTray
            // converts back. An unknown or null source falls back to 1, which ApplyPaperTray turns
            // into auto. Example: "tray-2" gives 4, and ApplyPaperTray later maps 4 back to
            // "tray-2".
            int? ParsePaperTray(IppPrintSettings ippSettings) =>
                ippSettings.MediaSource switch
                {
                    "auto"         => 1,
                    "by-pass-tray" => 2,
                    "tray-1"       => 3,
                    "tray-2"       => 4,
                    "tray-3"       => 5,
                    "tray-4"       => 6,
                    "tray-5"       => 7,
                    _              => 1
                };

            // Three stationery weights collapse to PAPER, so the weight cannot be recovered from
            // the result; unlisted or null media types give NOSET.
            string ParseMediaType(IppPrintSettings ippSettings) =>
                ippSettings.MediaType switch
                {
                    "envelope"         => "ENVELOPE",
                    "labels"           => "LABELS",
                    "stationery"       => "PAPER",
                    "stationery-lightweight" => "PAPER",
                    "stationery-heavyweight" => "PAPER",
                    "stationery-colored"     => "COLORCOPY",
                    "stationery-letterhead"  => "LETTERHEAD",
                    "transparency"           => "TRANSPARENCY",
                    _                        => "NOSET"
                };

            // Passed through unchanged; ApplyPolicy may cap it, and Apply substitutes 1 when it is
            // null.
            int? ParseNumOfSet(IppPrintSettings ippSettings) => ippSettings.Copies;

            // Layout, Orientation, Binding and Username come from helpers that return null for
            // every input, so they are null here. Downstream, ApplySides therefore takes its
            // non-AUTO, non-TOP, non-landscape branch, and ApplyHolePunch returns without doing
            // anything.
            var iwsPrintSettings = new IwsPrintSettings
                                   {
                                       NumOfSet = ParseNumOfSet(ippPrintSettings),
                                       Binding = ParseBinding(),
                                       Collate = ParseCollate(ippPrintSettings),
                                       Duplex = ParseDuplex(ippPrintSettings),
                                       Folding = ParseFolding(ippPrintSettings),
                                       Grayscale = ParseGrayscale(ippPrintSettings),
                                       Layout = ParseLayout(ippPrintSettings),
                                       Orientation = ParseOrientation(),
                                       Staple = ParseStaple(ippPrintSettings),
                                       HolePunch = ParseHolePunch(ippPrintSettings),
                                       MediaType = ParseMediaType(ippPrintSettings),
                                       PaperTray = ParsePaperTray(ippPrintSettings),
                                       TonerSave = ParseTonerSave(ippPrintSettings),
                                       Username = ParseUsername(ippPrintSettings),
                                       MediaWeight = ParseMediaWeight(ippPrintSettings)
                                   };

            // Lists layout, orientation and binding as read-only; these are the same three fields
            // left null above.
            iwsPrintSettings.ReadOnly = ["layout", "orientation", "binding"];

            return iwsPrintSettings;
        }

        /// <summary>
        /// Writes every setting into both targets in a fixed order. Unset nullable values get
        /// defaults here: one copy, collated, grayscale and duplex, so an unset colour or sides
        /// choice prints monochrome and two-sided. ApplySides, ApplyStaple and ApplyHolePunch also
        /// read Binding and Orientation, so those two fields affect more than their own PJL lines.
        /// </summary>
        public void Apply(IwsPrintSettings iwsPrintSettings, JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements)
        {
            ApplyNumOfSet(jobAttributesGroup, replacements, iwsPrintSettings.NumOfSet.GetValueOrDefault(1), iwsPrintSettings.Collate.GetValueOrDefault(true));
            // Passes the nullable tray as object. A null tray skips the tray attribute entirely,
            // while an int outside 1 to 7 throws ArgumentOutOfRangeException.
            ApplyPaperTray(jobAttributesGroup, iwsPrintSettings.PaperTray);
            ApplyColorMode(jobAttributesGroup, replacements, iwsPrintSettings.Grayscale.GetValueOrDefault(true));
            ApplySides(jobAttributesGroup, replacements, iwsPrintSettings.Duplex.GetValueOrDefault(true), iwsPrintSettings.Binding, iwsPrintSettings.Orientation);
            ApplyStaple(jobAttributesGroup, replacements, iwsPrintSettings.Staple, iwsPrintSettings.Binding);
            ApplyHolePunch(jobAttributesGroup, replacements, iwsPrintSettings.HolePunch, iwsPrintSettings.Binding, iwsPrintSettings.Orientation);
            ApplyTonerSave(jobAttributesGroup, replacements, iwsPrintSettings.TonerSave);
            ApplyOrientation(jobAttributesGroup, replacements, iwsPrintSettings.Orientation);
            ApplyFolding(jobAttributesGroup, replacements, iwsPrintSettings.Folding);
            ApplyBinding(jobAttributesGroup, replacements, iwsPrintSettings.Binding);
            ApplyLayout(jobAttributesGroup, replacements, iwsPrintSettings.Layout);
        }

        /// <summary>
        /// Tightens user choices according to a policy dictionary and returns the same object it
        /// was given, modified in place. A missing key leaves its setting alone. The allow_* keys
        /// act only when present and false, and their values are unboxed to bool, so a present
        /// value that is not a boxed bool makes the cast throw.
        /// </summary>
        public IwsPrintSettings ApplyPolicy(IwsPrintSettings iwsPrintSettings, Policy printPolicy)
        {
            if (printPolicy.Settings.TryGetValue("allow_color", out var allowColorSetting)
                && !(bool)allowColorSetting)
            {
                iwsPrintSettings.Grayscale = true;
            }

            if (printPolicy.Settings.TryGetValue("allow_simplex", out var allowSimplexSetting)
                && !(bool)allowSimplexSetting)
            {
                iwsPrintSettings.Duplex = true;
            }

            if (printPolicy.Settings.TryGetValue("allow_staple", out var allowStapleSetting)
                && !(bool)allowStapleSetting)
            {
                // A null staple makes ApplyStaple write an empty-text FINISH replacement instead
                // of a staple position.
                iwsPrintSettings.Staple = null;
            }

            if (printPolicy.Settings.TryGetValue("allow_hole_punch", out var allowHolePunchSetting)
                && !(bool)allowHolePunchSetting)
            {
                // A null punch count makes ApplyHolePunch write PUNCH = OFF, provided the binding
                // maps to a finishing type.
                iwsPrintSettings.HolePunch = null;
            }

            // Only TYPE1 and TYPE2 are forced; "OFF" or any other value keeps the user's
            // toner-save choice, so this policy can switch saving on but never off.
            if (printPolicy.Settings.TryGetValue("force_toner_save", out var forceTonerSaveSetting)
                && forceTonerSaveSetting != null)
            {
                iwsPrintSettings.TonerSave = forceTonerSaveSetting switch
                {
                    "OFF"   => iwsPrintSettings.TonerSave,
                    "TYPE1" => "TYPE1",
                    "TYPE2" => "TYPE2",
                    _       => iwsPrintSettings.TonerSave
                };
            }

            if (printPolicy.Settings.TryGetValue("force_paper_tray", out var forcePaperTraySetting)
                && forcePaperTraySetting != null)
            {
                // Only tray numbers 1 to 7 are accepted. Any other value keeps the user's tray, so
                // ApplyPaperTray never receives an out-of-range forced number through this path. The
                // cast matters: JSON numbers arrive as long, which no int pattern matches.
                iwsPrintSettings.PaperTray = (int)forcePaperTraySetting switch
                {
                    1     => 1,
                    2     => 2,
                    3     => 3,
                    4     => 4,
                    5     => 5,
                    6     => 6,
                    7     => 7,
                    _     => iwsPrintSettings.PaperTray
                };
            }

            // A missing or null max_num_of_set becomes 0, which means no cap. Example: a cap of 5
            // with NumOfSet 10 gives 5, and with NumOfSet 3 the count stays 3. A null NumOfSet
            // makes the comparison false, so it stays null and Apply later uses 1.
            printPolicy.Settings.TryGetValue("max_num_of_set", out var maxNumOfSetSetting);
            var maxNumOfSet = (int)(maxNumOfSetSetting ?? 0);

            if (0 < maxNumOfSet && maxNumOfSet < iwsPrintSettings.NumOfSet)
            {
                iwsPrintSettings.NumOfSet = maxNumOfSet;
            }

            return iwsPrintSettings;
        }

        /// <summary>
        /// Builds IppPrintMetadata from the operation and job attribute groups of an incoming IPP
        /// request, mostly reading only the first value of each attribute. Only document-format is
        /// mandatory; without it the method raises IppStatusException with ClientErrorBadRequest.
        /// The other attributes fall back to defaults: title "Untitled", one copy, one-sided,
        /// collated copies, and quality 4, which Transpose later turns into toner save TYPE1.
        /// </summary>
        public IppPrintMetadata ToIppPrintMetadata(IAttributeGroup operationsAttributeGroup, IAttributeGroup jobAttributesGroup)
        {
            var documentFormat = operationsAttributeGroup.FindAttribute("document-format")?.Types[0]?.GetValue().ToString();
            if (documentFormat == null)
                throw new IppStatusException(StatusCode.ClientErrorBadRequest, "Document format is missing");

            var jobTitle = operationsAttributeGroup.FindAttribute("job-name")?.Types[0]?.GetValue().ToString() ?? "Untitled";
            var numOfSet = ((int) (jobAttributesGroup.FindAttribute("copies")?.Types[0]?.GetValue() ?? 1));
            // print-color-mode wins. Without it, a ColorModel value of "Gray" gives monochrome,
            // and any other value or its absence gives color.
            var colorMode = jobAttributesGroup.FindAttribute("print-color-mode")?.Types[0]?.GetValue().ToString() ?? (jobAttributesGroup.FindAttribute("ColorModel")?.Types[0]?.GetValue().ToString() == "Gray" ? "monochrome" : "color");
            var sides = jobAttributesGroup.FindAttribute("sides")?.Types[0]?.GetValue() ?? "one-sided";
            var multiDocumentHandling = jobAttributesGroup.FindAttribute("multiple-document-handling")?.Types[0]?.GetValue().ToString() ?? "separate-documents-collated-copies";
            var quality = ((int) (jobAttributesGroup.FindAttribute("print-quality")?.Types[0]?.GetValue() ?? 4));
            var orientation = jobAttributesGroup.FindAttribute("orientation-requested")?.Types[0]?.GetValue().ToString();
            var mediaType = jobAttributesGroup.FindAttribute("media-type")?.Types[0]?.GetValue().ToString();
            var mediaSource = jobAttributesGroup.FindAttribute("media-source")?.Types[0]?.GetValue().ToString();
            // A collate attribute, when present, overrides multiple-document-handling: true
            // selects collated copies and false uncollated.
            var multipleCopies = jobAttributesGroup.FindAttribute("collate")?.Types[0]?.GetValue();
            var finishings = jobAttributesGroup.FindAttribute("finishings")?.Types;
            var punchMedias = jobAttributesGroup.FindAttribute("PunchMedia")?.Types;
            var staplesPosition = jobAttributesGroup.FindAttribute("StapleLocation")?.Types;
            var inputSlots = jobAttributesGroup.FindAttribute("InputSlot")?.Types; // input trays

            if (multipleCopies != null)
            {
                multiDocumentHandling = multipleCopies ? "separate-documents-collated-copies" : "separate-documents-uncollated-copies";
            }

            // When media-source is absent, the first InputSlot value is used as is, so it only
            // maps to a tray in Transpose if it already equals one of the IPP keywords listed
            // there.
            if ((mediaSource == null) && inputSlots != null)
            {
                mediaSource = inputSlots[0].GetValue().ToString();
            }

            // Standard finishings take priority: when they are present, StapleLocation and
            // PunchMedia are ignored. Each finishings enum is resolved to its keyword through
            // AttributeResolver, and Cast<string> throws during AddRange if a resolved value is
            // not a string.
            var finishingTypes = new List<string>();

            if (finishings != null)
            {
                finishingTypes.AddRange(finishings.Select(finishing => AttributeResolver.ResolveEnum("finishings", finishing.GetValue())).Cast<string>());
            }
            else if (punchMedias != null || staplesPosition != null)
            {
                // Translates StapleLocation names into finishing keywords and silently drops
                // unlisted names. Example: DualPortrait becomes staple-dual-left, which
                // ParseStaple later reads as ANY2POINT.
                if (staplesPosition != null)
                {
                    var stapleLocationTypes = staplesPosition.Select(stapleLocationType => stapleLocationType.GetValue().ToString());
                    foreach (var staple in stapleLocationTypes)
                    {
                        if (staple == "DualLandscape")
                        {
                            finishingTypes.Add("staple-dual-top");
                        }
                        else if (staple == "DualPortrait")
                        {
                            finishingTypes.Add("staple-dual-left");
                        }
                        else if (staple == "SinglePortrait")
                        {
                            finishingTypes.Add("staple-top-left");
                        }
                        else if (staple == "SingleLandscape")
                        {
                            finishingTypes.Add("staple-bottom-left");
                        }
                        else if (staple == "DualRevPortrait")
                        {
                            finishingTypes.Add("staple-dual-right");
                        }
                        else if (staple == "TriplePortrait")
                        {
                            finishingTypes.Add("staple-triple-left");
                        }
                        else if (staple == "TripleLandscape")
                        {
                            finishingTypes.Add("staple-triple-top");
                        }
                    }
                }

                // PunchMedia names map the same way. Example: TriplePortrait becomes
                // punch-triple-left, which ParseHolePunch turns into a punch count of 3.
                if (punchMedias != null)
                {
                    var punchMediaTypes = punchMedias.Select(punchMediaType => punchMediaType.GetValue().ToString());
                    foreach (var punch in punchMediaTypes)
                    {
                        if (punch == "DualPortrait")
                        {
                            finishingTypes.Add("punch-dual-left");
                        }
                        else if (punch == "DualRevPortrait")
                        {
                            finishingTypes.Add("punch-dual-right");
                        }
                        else if (punch == "DualLandscape")
                        {
                            finishingTypes.Add("punch-dual-top");
                        }
                        else if (punch == "TriplePortrait")
                        {
                            finishingTypes.Add("punch-triple-left");
                        }
                        else if (punch == "TripleRevPortrait")
                        {
                            finishingTypes.Add("punch-triple-right");
                        }
                        else if (punch == "TripleLandscape")
                        {
                            finishingTypes.Add("punch-triple-top");
                        }
                    }
                }
            }

            // FileExtension is always pdf and layout is marked read-only, whatever document format
            // was read above.
            return new IppPrintMetadata
                   {
                       JobTitle = jobTitle,
                       MimeType = documentFormat,
                       PrintSettings = new IppPrintSettings
                                       {
                                           Copies = numOfSet,
                                           ColorMode = colorMode,
                                           Sides = sides,
                                           MultiDocumentHandling = multiDocumentHandling,
                                           Finishings = finishingTypes.ToList(),
                                           Quality = quality,
                                           Orientation = orientation,
                                           MediaType = mediaType,
                                           MediaSource = mediaSource
                                       },
                       FileExtension = "pdf",
                       ReadOnly = ["layout"]
                   };
        }

        /// <summary>
        /// Writes the staple position to the PJL FINISH line, adjusted for the binding edge, and
        /// adds no IPP attribute. With RIGHT binding, LEFT1POINT becomes RIGHT1POINT. With RIGHT or
        /// TOP binding, any value other than LEFT1POINT, ANY2POINT or CENTER throws
        /// ArgumentOutOfRangeException. With any other binding, including null, the value passes
        /// through unchanged.
        /// </summary>
        private static void ApplyStaple(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, string staple, string binding)
        {
            string ippStapleStr = null;
            if (staple != null)
            {
                if (binding == "RIGHT")
                {
                    ippStapleStr = staple switch
                                   {
                                       "LEFT1POINT" => "RIGHT1POINT",
                                       "ANY2POINT" => staple,
                                       "CENTER" => staple,
                                       _ => throw new ArgumentOutOfRangeException(nameof(staple), staple, null)
                                   };
                }
                else if (binding == "TOP")
                {
                    ippStapleStr = staple switch
                                   {
                                       "LEFT1POINT" => staple,
                                       "ANY2POINT" => staple,
                                       "CENTER" => staple,
                                       _ => throw new ArgumentOutOfRangeException(nameof(staple), staple, null)
                                   };
                }
                else
                {
                    ippStapleStr = staple;
                }
            }

            // A null staple yields an empty-text replacement with the false flag for the FINISH
            // pattern.
            if (ippStapleStr != null)
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET FINISH\s?=\s?.*$"), "@PJL SET FINISH = " + ippStapleStr));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET FINISH\s?=\s?.*$"), "", false));
            }
        }

        /// <summary>
        /// Adds an IPP punch finishing and sets the PJL PUNCH lines. The base enum depends on the
        /// binding: LEFT, or AUTO in portrait, gives 70; TOP, or AUTO in landscape, gives 71; RIGHT
        /// gives 72 and BOTTOM 73. Any other combination, including a null binding or AUTO with a
        /// null orientation, returns before touching either target.
        /// </summary>
        private static void ApplyHolePunch(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, int? punchNum, string binding, string orientation)
        {
            var finishingType = 0;

            switch (binding)
            {
                case "AUTO" when orientation == "PORTRAIT":
                case "LEFT":
                    finishingType = 70;
                    break;
                case "AUTO" when orientation == "LANDSCAPE":
                case "TOP":
                    finishingType = 71;
                    break;
                case "RIGHT":
                    finishingType = 72;
                    break;
                case "BOTTOM":
                    finishingType = 73;
                    break;
            }

            if (finishingType == 0)
            {
                return;
            }

            if (punchNum != null)
            {
                // The value steps by 4 for each punch count above 1. Example: LEFT binding (70)
                // with punchNum 3 gives 70 + (3 - 1) * 4 = 78, and with punchNum 2 it gives 74.
                var punchValue = finishingType + ((int) punchNum - 1) * 4;
                
                jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new SignedInteger.Enum(punchValue) }));
                // The PUNCHNUM line gets the raw count, while the IPP attribute above carries the
                // derived enum.
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET PUNCH\s?=\s?[OFF|ON]"), "@PJL SET PUNCH = ON"));
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET PUNCHNUM\s?=\s?.*"), $"@PJL SET PUNCHNUM = {punchNum}"));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET PUNCH\s?=\s?[OFF|ON]"), "@PJL SET PUNCH = OFF"));
            }
        }

        /// <summary>
        /// Writes the PJL DUPLEX line and the IPP sides keyword. Simplex always gives one-sided,
        /// and duplex with AUTO binding gives long edge. Otherwise landscape swaps long and short
        /// relative to portrait: TOP binding is long edge in landscape and short edge otherwise,
        /// and every other binding, null included, is the reverse. Example: PORTRAIT with LEFT
        /// gives two-sided-long-edge, and LANDSCAPE with LEFT gives two-sided-short-edge.
        /// </summary>
        private void ApplySides(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, bool duplex, string binding, string orientation)
        {
            if (duplex)
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET DUPLEX\s?=\s?[OFF|ON]"), "@PJL SET DUPLEX = ON"));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET DUPLEX\s?=\s?[OFF|ON]"), "@PJL SET DUPLEX = OFF"));
            }

            if (!duplex)
            {
                jobAttributesGroup.AddAttribute(new Attribute("sides", [new String.Keyword("one-sided")]));
                return;
            }
            
            if (binding == "AUTO")
            {
                jobAttributesGroup.AddAttribute(new Attribute("sides", [new String.Keyword("two-sided-long-edge")]));
                return;
            }

            if (orientation == "LANDSCAPE")
            {
                if (binding == "TOP")
                {
                    jobAttributesGroup.AddAttribute(new Attribute("sides", [new String.Keyword("two-sided-long-edge")]));
                }
                else
                {
                    jobAttributesGroup.AddAttribute(new Attribute("sides", [new String.Keyword("two-sided-short-edge")]));
                }

                return;
            }

            if (binding == "TOP")
            {
                jobAttributesGroup.AddAttribute(new Attribute("sides", [new String.Keyword("two-sided-short-edge")]));
            }
            else
            {
                jobAttributesGroup.AddAttribute(new Attribute("sides", [new String.Keyword("two-sided-long-edge")]));
            }
        }

        /// <summary>
        /// Accepts only a boxed int from 1 to 7 and maps it to an IPP media-source keyword inside a
        /// media-col collection, the reverse of ParsePaperTray. Null means no tray is forced and
        /// nothing is added, while any other type or number throws ArgumentOutOfRangeException. No
        /// PJL line is changed.
        /// </summary>
        private void ApplyPaperTray(JobAttributesGroup jobAttributesGroup, object paperTrayForcedValue)
        {
            if (paperTrayForcedValue == null)
            {
                return;
            }

            // ReSharper disable once StringLiteralTypo
            _logger.LogDebug("Force paper tray");

            var paperTray = paperTrayForcedValue is int value
                ? value switch
                  {
                      1 => "auto",
                      2 => "by-pass-tray",
                      3 => "tray-1",
                      4 => "tray-2",
                      5 => "tray-3",
                      6 => "tray-4",
                      7 => "tray-5",
                      _ => throw new ArgumentOutOfRangeException(nameof(paperTrayForcedValue), paperTrayForcedValue, null)
                  }
                : throw new ArgumentOutOfRangeException(nameof(paperTrayForcedValue), paperTrayForcedValue, null);

            jobAttributesGroup.AddAttribute(new CollectionAttribute("media-col", [new CollectionMember("media-source", new String.Keyword(paperTray))]));
        }

        private void ApplyTonerSave(JobAttributesGroup jobAttributes, ICollection<PjlReplacement> replacements, string tonerSave)
        {
            if (tonerSave == null)
            {
                tonerSave = "OFF";
            }

            _logger.LogDebug("Force toner save");

            var quality = tonerSave switch
                          {
                              "OFF"   => 5,
                              "off"   => 5,
                              "TYPE1" => 4,
                              "type1" => 4,
                              "TYPE2" => 3,
                              "type2" => 3,
                              _       => throw new ArgumentOutOfRangeException(nameof(tonerSave), tonerSave, null)
                          };
            jobAttributes.AddAttribute(new Attribute("print-quality", [new SignedInteger.Enum(quality)]));

            replacements.Add(new PjlReplacement(new Regex(@"@PJL SET TONERSAVE\s?=\s?.*$"), "@PJL SET TONERSAVE = " + tonerSave));
        }

        private void ApplyColorMode(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, bool grayScale)
        {
            string colorMode = grayScale ? "monochrome" : "color";

            jobAttributesGroup.AddAttribute(new Attribute("print-color-mode", [new String.Keyword(colorMode)]));

            replacements.Add(new PjlReplacement(new Regex(@"@PJL SET DRIVERCOLORSELECT\s?=\s?[COLOR|GRAYSCALE]"), "@PJL SET RENDERMODE = " + colorMode.ToUpper()));
        }

        private void ApplyOrientation(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, string orientation)
        {
            if (orientation != null)
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET ORIENTATION\s?=\s?.*$"), "@PJL SET ORIENTATION = " + orientation));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET ORIENTATION\s?=\s?.*$"), "", false));
            }
        }

        /// <summary>
        /// Folding codes arriving from ParseFolding are ZFOLD, CENTERFOLDIN or LETTERFOLDIN.
        /// </summary>
        private void ApplyFolding(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, string folding)
        {
            if (folding != null)
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET FOLDING\s?=\s?.*$"), "@PJL SET FOLDING = " + folding));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET FOLDING\s?=\s?.*$"), "", false));
            }
        }

        /// <summary>
        /// Binding is null after Transpose(IppPrintSettings), so settings from that path reach the
        /// empty-text branch.
        /// </summary>
        private void ApplyBinding(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, string binding)
        {
            if (binding != null)
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET BINDING\s?=\s?.*$"), "@PJL SET BINDING = " + binding));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET BINDING\s?=\s?.*$"), "", false));
            }
        }

        /// <summary>
        /// Layout is likewise null when it comes from ParseLayout.
        /// </summary>
        private void ApplyLayout(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, string layout)
        {
            if (layout != null)
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET LAYOUT\s?=\s?.*$"), "@PJL SET LAYOUT = " + layout));
            }
            else
            {
                replacements.Add(new PjlReplacement(new Regex(@"@PJL SET LAYOUT\s?=\s?.*$"), "", false));
            }
        }

        private void ApplyNumOfSet(JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements, int numOfSet, bool collate)
        {
            jobAttributesGroup.AddAttribute(collate
                                                ? new Attribute("multiple-document-handling", [new String.Keyword("separate-documents-collated-copies")])
                                                : new Attribute("multiple-document-handling", [new String.Keyword("separate-documents-uncollated-copies")]));
            jobAttributesGroup.AddAttribute(new Attribute("copies", [new SignedInteger.Integer(numOfSet)]));

            replacements.Add(new PjlReplacement(new Regex(@"@PJL SET QTY\s?=\s?.*$"), "", false));
            replacements.Add(new PjlReplacement(new Regex(@"@PJL SET COPIES\s?=\s?.*$"), "", false));

            replacements.Add(collate
                                 ? new PjlReplacement(new Regex(@"@PJL SET QTY\s?=\s?.*$"), "@PJL SET QTY = " + numOfSet)
                                 : new PjlReplacement(new Regex(@"@PJL SET COPIES\s?=\s?.*$"), "@PJL SET COPIES = " + numOfSet));
        }

        /// <summary>
        /// Delegates to the PjlHeaderService instance; the returned dictionary is the input that
        /// Transpose(Dictionary) expects.
        /// </summary>
        public Dictionary<string, string> ParsePjlHeader(string path)
        {
            return _pjlHeaderService.ParsePjlHeader(path);
        }

        #region Parse Print Settings

        /// <summary>
        /// Returns null for every input, as do ParseOrientation, ParseBinding and ParseUsername
        /// below.
        /// </summary>
        private static string ParseLayout(IppPrintSettings ippSettings)
        {
            return null;
        }

        private static string ParseOrientation()
        {
            return null;
        }

        private static string ParseBinding()
        {
            return null;
        }

        private static string ParseUsername(IppPrintSettings ippSettings)
        {
            return null;
        }

        /// <summary>
        /// Returns a punch count only when exactly one punch- finishing is present: dual gives 2,
        /// triple 3 and quad 4. None, several, or an unlisted punch keyword gives null. Example:
        /// ["staple-top-left", "punch-triple-left"] gives 3, which ApplyHolePunch uses as punchNum.
        /// </summary>
        private static int? ParseHolePunch(IppPrintSettings ippSettings)
        {
            var finishings = ippSettings.Finishings;
            if (finishings.Count <= 0)
                return null;

            var punchFinishings = finishings.Where(finishing => finishing.StartsWith("punch-")).ToList();
            if (punchFinishings.Count != 1)
                return null;

            return punchFinishings.First() switch
            {
                "punch-dual-left" or "punch-dual-top" or "punch-dual-right" or "punch-dual-bottom"         => 2,
                "punch-triple-top" or "punch-triple-left" or "punch-triple-right" or "punch-triple-bottom" => 3,
                "punch-quad-left" or "punch-quad-top" or "punch-quad-right" or "punch-quad-bottom"         => 4,
                _                                                                                          => null
            };
        }

        /// <summary>
        /// Applies the same single-match rule to staple- finishings: one-point corner positions
        /// become LEFT1POINT and dual positions ANY2POINT. Triple positions, which
        /// ToIppPrintMetadata can produce, fall through to null, and CENTER is never produced here.
        /// </summary>
        private static string ParseStaple(IppPrintSettings ippSettings)
        {
            var finishings = ippSettings.Finishings;
            if (finishings.Count <= 0)
                return null;

            var stapleFinishings = finishings.Where(finishing => finishing.StartsWith("staple-")).ToList();
            if (stapleFinishings.Count != 1)
                return null;

            return stapleFinishings.First() switch
            {
                "staple-top-left" or "staple-bottom-left" or "staple-top-right" or "staple-bottom-right" => "LEFT1POINT",
                "staple-dual-top" or "staple-dual-bottom" or "staple-dual-left" or "staple-dual-right"   => "ANY2POINT",
                _                                                                                        => null
            };
        }

        /// <summary>
        /// Applies the same single-match rule to fold- finishings, mapping three fold keywords to
        /// PJL FOLDING codes; others give null.
        /// </summary>
        private static string ParseFolding(IppPrintSettings ippSettings)
        {
            var finishings = ippSettings.Finishings;
            if (finishings.Count <= 0)
                return null;

            var foldFinishings = finishings.Where(finishing => finishing.StartsWith("fold-")).ToList();
            if (foldFinishings.Count != 1)
                return null;

            return foldFinishings.First() switch
            {
                "fold-z"      => "ZFOLD",
                "fold-half"   => "CENTERFOLDIN",
                "fold-letter" => "LETTERFOLDIN",
                _             => null
            };
        }

        #endregion
    }
}

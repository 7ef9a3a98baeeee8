/*
 * Builds IPP attribute objects from an attribute name and raw values, using a fixed table that
 * gives each known name its IPP value syntax. Resolve wraps a single value in a list and passes it
 * to ResolveType. ResolveType looks up the syntax once per call and converts every value the same
 * way into a typed value object. For enum syntaxes, names are turned into numbers through a
 * per-attribute table, and ResolveEnum turns a number back into its name through the same tables.
 * Both tables are static and are only read here, so adding an attribute means adding its syntax
 * entry and, for an enum, a matching number table.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.Boolean;
using PrintServer.IPP.Model.Types.String;
using PrintServer.IPP.Model.Types.SignedInteger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrintServer.IPP
{
    /// <summary>
    /// Every member is static, so callers use the class directly and never create an instance.
    /// </summary>
    public abstract class AttributeResolver
    {

        #region Static 

        /// <summary>
        /// Maps an attribute name to the syntax string that the switch in ResolveType selects on,
        /// and every syntax string used here has a case there. Keys are matched with the default
        /// case-sensitive comparer, so "Job-State" is not found and resolves to no values. The
        /// initializer adds entries one at a time, so a duplicate key throws while the class
        /// initializes and makes every later use of the class fail. Each name marked "enum" must
        /// also have an entry in EnumDictionary, because a string value for it is looked up there
        /// with the indexer. All 16 enum names currently have one.
        /// </summary>
        private static readonly Dictionary<string, string> AttributeDictionary = new()
        {
            // ATTRIBUTES
            { "attributes-charset",                         "charset" },
            { "attributes-natural-language",                "naturalLanguage" },

            // DOCUMENTS
            { "charset-configured",                         "charset" },
            { "charset-supported",                          "charset" },
            { "color-supported",                            "boolean" },
            { "completed",                                  "keyword" },
            { "compression-supported",                      "keyword" },
            { "compression",                                "keyword" },
            { "copies-default",                             "integer" },
            { "copies-supported",                           "rangeOfInteger" },
            { "copies",                                     "integer" },
            { "document-format-default",                    "mimeMediaType" },
            { "document-format-preferred",                  "mimeMediaType" },
            { "document-format-supported",                  "mimeMediaType" },
            { "document-format",                            "mimeMediaType"},
            { "document-name",                              "textWithoutLanguage" },
            { "document-natural-language",                  "naturalLanguage" },
            { "document-number",                            "integer" },
            { "document-password-supported",                "boolean" },
            { "document-preprocessed",                      "boolean" },
            { "document-uri",                               "uri" },
            { "finishing-template",                         "keyword" },
            { "finishings-col-database",                    "collection" },
            { "finishings-default",                         "enum" },
            { "finishings-ready",                           "enum" },
            { "finishings-supported",                       "enum" },
            { "finishings-template-supported",              "nameWithoutLanguage" },
            { "finishings",                                 "enum" },
            { "fit-to-page",                                "integer" },
            { "folding-offset",                             "rangeOfInteger"},
            { "folding-reference-edge",                     "keyword"},
            { "generated-natural-language-supported",       "naturalLanguage" },
            { "identify-actions-supported",                 "keyword" },
            { "ipp-attribute-fidelity",                     "boolean" },
            { "ipp-features-supported",                     "keyword" },
            { "ipp-versions-supported",                     "keyword" },
            { "job-hold-until",                             "keyword" },
            { "job-id",                                     "integer" },
            { "job-impressions-completed",                  "integer" },
            { "job-impressions",                            "integer" },
            { "job-k-octets",                               "integer" },
            { "job-media-sheets",                           "integer" },
            { "job-message-from-operator",                  "textWithoutLanguage" },
            { "job-name",                                   "nameWithoutLanguage" },
            { "job-originating-user-name",                  "nameWithoutLanguage" },
            { "job-pages-per-set-supported",                "boolean" },
            { "job-pages-per-set",                          "rangeOfInteger" },
            { "job-printer-up-time",                        "integer" },
            { "job-printer-uri",                            "uri" },
            { "job-priority",                               "integer" },
            { "job-sheets",                                 "keyword" },
            { "job-state-reasons",                          "keyword" },
            { "job-state",                                  "enum" },
            { "job-uri",                                    "uri" },
            { "jpeg-k-octets-supported",                    "rangeOfInteger" },
            { "jpeg-x-dimension-supported",                 "rangeOfInteger" },
            { "jpeg-y-dimension-supported",                 "rangeOfInteger" },
            { "landscape-orientation-requested-preferred",  "enum" },
            { "last-document",                              "boolean" },
            { "limit",                                      "integer" },
            { "media-bottom-margin",                        "integer" },
            { "media-col-database",                         "collection" },
            { "media-col-default",                          "collection" },
            { "media-col-supported",                        "keyword"},
            { "media-col",                                  "collection" },
            { "media-color-supported",                      "keyword" },
            { "media-color",                                "keyword" },
            { "media-default",                              "keyword" },
            { "media-left-margin",                          "integer" },
            { "media-right-margin",                         "integer" },
            { "media-size",                                 "collection" },
            { "media-source-feed-direction",                "keyword" },
            { "media-source-properties",                    "collection" },
            { "media-source-supported",                     "keyword" },
            { "media-source",                               "keyword" },
            { "media-supported",                            "keyword" },
            { "media-top-margin",                           "integer" },
            { "media-type-supported",                       "keyword" },
            { "media-type",                                 "keyword" },
            { "media",                                      "keyword" },
            { "mopria-certified",                           "textWithoutLanguage" },
            { "multiple-document-handling-default",         "keyword" },
            { "multiple-document-handling-supported",       "keyword" },
            { "multiple-document-handling",                 "keyword" },
            { "multiple-document-jobs-supported",           "boolean" },
            { "multiple-operation-time-out",                "integer"},
            { "my-jobs",                                    "boolean" },
            { "natural-language-configured",                "naturalLanguage" },
            { "number-up-default",                          "integer" },
            { "number-up-supported",                        "integer" },
            { "number-up",                                  "integer" },
            { "operations-supported",                       "enum" },
            { "orientation-requested-default",              "enum" },
            { "orientation-requested-supported",            "enum" },
            { "orientation-requested",                      "enum" },
            { "output-bin-default",                         "keyword" },
            { "output-bin-supported",                       "keyword" },
            { "output-bin",                                 "keyword" },
            { "output-device-document-state",               "enum" },
            { "output-device-job-state-reasons",            "textWithoutLanguage" },
            { "output-device-job-state",                    "enum" },
            { "output-device-uuid",                         "uri"},
            { "output-mode-supported",                      "keyword" },
            { "output-mode",                                "keyword" },
            { "page-ranges",                                "rangeOfInteger" },
            { "pages-per-minute-color",                     "integer" },
            { "pages-per-minute",                           "integer" },
            { "pdf-fit-to-page-default",                    "keyword" },
            { "pdf-fit-to-page-supported",                  "keyword" },
            { "pdf-k-octets-supported",                     "rangeOfInteger" },
            { "pdf-versions-supported",                     "keyword" },
            { "pdl-override-supported",                     "keyword" },
            { "print-color-mode-default",                   "keyword" },
            { "print-color-mode-supported",                 "keyword" },
            { "print-color-mode",                           "keyword" },
            { "print-quality-default",                      "enum" },
            { "print-quality-supported",                    "enum" },
            { "print-quality",                              "enum" },
            { "print-scaling-default",                      "keyword" },
            { "print-scaling-supported",                    "keyword" },
            { "print-scaling",                              "keyword" },
            { "printer-device-id",                          "textWithoutLanguage" },
            { "printer-dns-sd-name",                        "nameWithoutLanguage" },
            { "printer-firmware-name",                      "nameWithoutLanguage" },
            { "printer-firmware-string-version",            "textWithoutLanguage" },
            { "printer-icons",                              "uri" },
            { "printer-info",                               "textWithoutLanguage" },
            { "printer-input-tray",                         "octetString" },
            { "printer-is-accepting-jobs",                  "boolean" },
            { "printer-kind",                               "keyword" },
            { "printer-location",                           "textWithoutLanguage" },
            { "printer-make-and-model",                     "textWithoutLanguage" },
            { "printer-more-info-manufacturer",             "uri" },
            { "printer-more-info",                          "uri" },
            { "printer-name",                               "nameWithoutLanguage" },
            { "printer-resolution-default",                 "resolution" },
            { "printer-resolution-supported",               "resolution" },
            { "printer-resolution",                         "resolution" },
            { "printer-state-message",                      "textWithoutLanguage" },
            { "printer-state-reasons",                      "keyword" },
            { "printer-state",                              "enum" },
            { "printer-up-time",                            "integer" },
            { "printer-uri-supported",                      "uri" },
            { "printer-uri",                                "uri" },
            { "printer-uuid",                               "uri" },
            { "purge-jobs",                                 "boolean" },
            { "queued-job-count",                           "integer" },
            { "requested-attributes",                       "keyword" },
            { "requesting-user-name",                       "nameWithoutLanguage"},
            { "sheet-collate-default",                      "keyword" },
            { "sheet-collate-supported",                    "keyword" },
            { "sides-default",                              "keyword" },
            { "sides-supported",                            "keyword" },
            { "sides",                                      "keyword" },
            { "status-message",                             "textWithoutLanguage" },
            { "time-at-completed",                          "integer" },
            { "time-at-creation",                           "integer" },
            { "time-at-processing",                         "integer" },
            { "urf-supported",                              "keyword" },
            { "uri-authentication-supported",               "keyword" },
            { "uri-security-supported",                     "keyword" },
            { "which-jobs",                                 "keyword" },
            { "x-dimension",                                "integer" },
            { "y-dimension",                                "integer" }
        };

        /// <summary>
        /// Gives, for each enum attribute, the number for each allowed name. Within a table both
        /// the names and the numbers are unique, so lookups in either direction have at most one
        /// answer. Tables with the same names are kept separately per attribute, so their contents
        /// can differ. For example, "staple-top-left" resolves to 20 for "finishings", but it is
        /// dropped for "finishings-default", whose table holds only none, staple and punch. Name
        /// lookups are case sensitive, so "Landscape" is not found.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> EnumDictionary = new()
        {
            {"printer-state", new Dictionary<string, int>()
                {
                    {"idle", 3},
                    {"processing", 4},
                    {"stopped", 5}
                } },
            {"job-state", new Dictionary<string, int>()
                {
                    {"pending", 3},
                    {"pending-held", 4},
                    {"processing", 5},
                    {"processing-stopped", 6},
                    {"canceled", 7},
                    {"aborted", 8},
                    {"completed", 9}
                } },
            {"output-device-job-state", new Dictionary<string, int>()
                {
                    {"pending", 3},
                    {"pending-held", 4},
                    {"processing", 5},
                    {"processing-stopped", 6},
                    {"canceled", 7},
                    {"aborted", 8},
                    {"completed", 9}
                } },
            {"output-device-document-state", new Dictionary<string, int>()
                {
                    {"progress", 3},
                    {"completed", 4},
                    {"aborted on error", 5}
                } },
            {"print-quality-supported", new Dictionary<string, int>()
                {
                    {"draft", 3},
                    {"normal", 4},
                    {"high", 5}
                } },
            {"print-quality-default", new Dictionary<string, int>()
                {
                    {"draft", 3},
                    {"normal", 4},
                    {"high", 5}
                } },
            {"print-quality", new Dictionary<string, int>()
                {
                    {"draft", 3},
                    {"normal", 4},
                    {"high", 5}
                } },
            {"orientation-requested-default", new Dictionary<string, int>()
                {
                    {"portrait", 3},
                    {"landscape", 4},
                    {"reverse-landscape", 5},
                    {"reverse-portrait", 6}
                } },
            {"orientation-requested-supported", new Dictionary<string, int>()
                {
                    {"portrait", 3},
                    {"landscape", 4},
                    {"reverse-landscape", 5},
                    {"reverse-portrait", 6}
                } },
            {"orientation-requested", new Dictionary<string, int>()
                {
                    {"portrait", 3},
                    {"landscape", 4},
                    {"reverse-landscape", 5},
                    {"reverse-portrait", 6}
                } },
            {"finishings-default", new Dictionary<string, int>()
                {
                    {"none", 3 },
                    {"staple", 4 },
                    {"punch", 5 }
                } },
            {"finishings-supported", new Dictionary<string, int>()
                {
                    {"none", 3 },
                    {"staple", 4 },
                    {"punch", 5 },
                    {"staple-top-left", 20 },
                    {"staple-bottom-left", 21 },
                    {"staple-top-right", 22 },
                    {"staple-bottom-right", 23 },
                    {"staple-dual-left", 28 },
                    {"staple-dual-top", 29 },
                    {"staple-dual-right", 30 },
                    {"staple-dual-bottom", 31 },
                    {"staple-triple-left", 32 },
                    {"staple-triple-top", 33 },
                    {"staple-triple-right", 34 },
                    {"staple-triple-bottom", 35 },
                    {"bind-left", 50 },
                    {"bind-top", 51 },
                    {"bind-right", 52 },
                    {"bind-bottom", 53 },
                    {"punch-top-left", 70 },
                    {"punch-bottom-left", 71 },
                    {"punch-top-right", 72 },
                    {"punch-bottom-right", 73 },
                    {"punch-dual-left", 74 },
                    {"punch-dual-top", 75 },
                    {"punch-dual-right", 76 },
                    {"punch-dual-bottom", 77 },
                    {"punch-triple-left", 78 },
                    {"punch-triple-top", 79 },
                    {"punch-triple-right", 80 },
                    {"punch-triple-bottom", 81 },
                    {"punch-quad-left", 82 },
                    {"punch-quad-top", 83 },
                    {"punch-quad-right", 84 },
                    {"punch-quad-bottom", 85 },
                    {"fold-accordion", 90 },
                    {"fold-double-gate", 91 },
                    {"fold-gate", 92 },
                    {"fold-half", 93 },
                    {"fold-half-z", 94 },
                    {"fold-left-gate", 95 },
                    {"fold-letter", 96 },
                    {"fold-parallel", 97 },
                    {"fold-poster", 98 },
                    {"fold-right-gate", 99 },
                    {"fold-z", 100 }
                } },
            {"finishings", new Dictionary<string, int>()
                {
                    {"none", 3 },
                    {"staple", 4 },
                    {"punch", 5 },
                    {"staple-top-left", 20 },
                    {"staple-bottom-left", 21 },
                    {"staple-top-right", 22 },
                    {"staple-bottom-right", 23 },
                    {"staple-dual-left", 28 },
                    {"staple-dual-top", 29 },
                    {"staple-dual-right", 30 },
                    {"staple-dual-bottom", 31 },
                    {"staple-triple-left", 32 },
                    {"staple-triple-top", 33 },
                    {"staple-triple-right", 34 },
                    {"staple-triple-bottom", 35 },
                    {"bind-left", 50 },
                    {"bind-top", 51 },
                    {"bind-right", 52 },
                    {"bind-bottom", 53 },
                    {"punch-top-left", 70 },
                    {"punch-bottom-left", 71 },
                    {"punch-top-right", 72 },
                    {"punch-bottom-right", 73 },
                    {"punch-dual-left", 74 },
                    {"punch-dual-top", 75 },
                    {"punch-dual-right", 76 },
                    {"punch-dual-bottom", 77 },
                    {"punch-triple-left", 78 },
                    {"punch-triple-top", 79 },
                    {"punch-triple-right", 80 },
                    {"punch-triple-bottom", 81 },
                    {"punch-quad-left", 82 },
                    {"punch-quad-top", 83 },
                    {"punch-quad-right", 84 },
                    {"punch-quad-bottom", 85 },
                    {"fold-accordion", 90 },
                    {"fold-double-gate", 91 },
                    {"fold-gate", 92 },
                    {"fold-half", 93 },
                    {"fold-half-z", 94 },
                    {"fold-left-gate", 95 },
                    {"fold-letter", 96 },
                    {"fold-parallel", 97 },
                    {"fold-poster", 98 },
                    {"fold-right-gate", 99 },
                    {"fold-z", 100 }
                } },
            {"finishings-ready", new Dictionary<string, int>()
                {
                    {"none", 3 },
                    {"staple", 4 },
                    {"punch", 5 },
                    {"staple-top-left", 20 },
                    {"staple-bottom-left", 21 },
                    {"staple-top-right", 22 },
                    {"staple-bottom-right", 23 },
                    {"staple-dual-left", 28 },
                    {"staple-dual-top", 29 },
                    {"staple-dual-right", 30 },
                    {"staple-dual-bottom", 31 },
                    {"staple-triple-left", 32 },
                    {"staple-triple-top", 33 },
                    {"staple-triple-right", 34 },
                    {"staple-triple-bottom", 35 },
                    {"bind-left", 50 },
                    {"bind-top", 51 },
                    {"bind-right", 52 },
                    {"bind-bottom", 53 },
                    {"punch-top-left", 70 },
                    {"punch-bottom-left", 71 },
                    {"punch-top-right", 72 },
                    {"punch-bottom-right", 73 },
                    {"punch-dual-left", 74 },
                    {"punch-dual-top", 75 },
                    {"punch-dual-right", 76 },
                    {"punch-dual-bottom", 77 },
                    {"punch-triple-left", 78 },
                    {"punch-triple-top", 79 },
                    {"punch-triple-right", 80 },
                    {"punch-triple-bottom", 81 },
                    {"punch-quad-left", 82 },
                    {"punch-quad-top", 83 },
                    {"punch-quad-right", 84 },
                    {"punch-quad-bottom", 85 },
                    {"fold-accordion", 90 },
                    {"fold-double-gate", 91 },
                    {"fold-gate", 92 },
                    {"fold-half", 93 },
                    {"fold-half-z", 94 },
                    {"fold-left-gate", 95 },
                    {"fold-letter", 96 },
                    {"fold-parallel", 97 },
                    {"fold-poster", 98 },
                    {"fold-right-gate", 99 },
                    {"fold-z", 100 }
                } },
            {"operations-supported", new Dictionary<string, int>()
                {
                    {"print-job", 2 },
                    {"print-uri", 3 },
                    {"validate-job", 4 },
                    {"cancel-job", 8 },
                    {"get-job-attributes", 9 },
                    {"get-jobs", 10 },
                    {"get-printer-attributes", 11 }
                } },
            {"landscape-orientation-requested-preferred", new Dictionary<string, int>()
                {
                    {"portrait", 3 },
                    {"landscape", 4 },
                    {"reverse-landscape", 5 },
                    {"reverse-portrait", 6 }
                } },
        };
        #endregion Static

        /// <summary>
        /// Convenience overload for one value, producing an attribute with one typed value in the
        /// usual case.
        /// </summary>
        public static IAttribute Resolve(string name, object value)
        {
            // The collection expression builds a one-element List<object>, so a null value becomes
            // a list holding one null, not an empty list, and is converted like any other value.
            return Resolve(name, [value]);
        }

        /// <summary>
        /// Returns an attribute even for an unknown name; in that case its value list is empty
        /// instead of an exception being thrown.
        /// </summary>
        public static IAttribute Resolve(string name, List<object> values)
        {
            // Conversion errors from ResolveType (a wrong boxed type, a non-numeric integer
            // string, a collection syntax) propagate from here, and no attribute is created.
            var types = ResolveType(name, values);

            // The attribute keeps the name exactly as passed, including for names the table did
            // not recognise.
            return new Model.Attributes.Attribute(name, types);
        }

        /// <summary>
        /// Returns one typed value per input value in input order, except enum names missing from
        /// their table, which are skipped. Because of that, the result can be shorter than values.
        /// An exception partway through discards everything converted so far.
        /// </summary>
        private static List<IType> ResolveType(string name, List<object> values)
        {
            // Starts empty, so an unknown name or an empty values list yields an empty result.
            var list = new List<IType>();

            // The syntax is found once from the name, not from each value's runtime type. Unknown
            // names return before values is read, so a null values list throws only for known
            // names, when the foreach runs.
            if (!AttributeDictionary.TryGetValue(name, out var type))
            {
                return list;
            }

            // Example: Resolve("orientation-requested", ["landscape", 6, "sideways"]) yields
            // Enum(4) and Enum(6), and "sideways" is dropped.
            foreach (var value in values)
            {
                // Every value in one call goes through the same case, so mixing, say, an int and a
                // string under a keyword attribute converts both with the string rule.
                switch (type)
                {
                    case "boolean":
                        // This is an unboxing cast, so the value must be a boxed bool. The string
                        // "true" or the integer 1 throws InvalidCastException.
                        list.Add(new Model.Types.Boolean.Bool((bool)value));
                        break;

                    case "charset":
                        // `as string` gives null for any non-string value (an int, for instance),
                        // and that null is what the constructor receives; the same applies to
                        // every string-based case below.
                        list.Add(new Model.Types.String.Charset(value as string));
                        break;

                    case "collection": // NOT IMPLEMENTED
                        throw new Exception("Collection type not implemented");

                    case "enum":
                        // An integer is the enum value itself; a name the table lacks is left out.
                        if (value is int enumValue || EnumDictionary[name].TryGetValue(value as string ?? string.Empty, out enumValue))
                        {
                            // For an integer, enumValue is taken straight from the value without
                            // checking the table, so Resolve("printer-state", 42) still yields
                            // Enum(42).
                            list.Add(new Model.Types.SignedInteger.Enum(enumValue));
                        }
                        break;

                    case "integer":
                        // Convert.ToInt32 accepts several input types. For example, "2" and 2L
                        // both give 2, 2.6 rounds to 3, and null gives 0. A non-numeric string
                        // such as "two" throws FormatException, and 3000000000L throws
                        // OverflowException.
                        list.Add(new Model.Types.SignedInteger.Integer(Convert.ToInt32(value)));
                        break;

                    case "keyword":
                        // Keyword values are not checked against any list of allowed words, so any
                        // string is accepted.
                        list.Add(new Model.Types.String.Keyword(value as string));
                        break;

                    case "mimeMediaType":
                        list.Add(new Model.Types.String.MimeMediaType(value as string));
                        break;

                    case "nameWithoutLanguage":
                        list.Add(new Model.Types.String.NameWithoutLanguage(value as string));
                        break;

                    case "naturalLanguage":
                        list.Add(new Model.Types.String.NaturalLanguage(value as string));
                        break;

                    case "octetString":
                        list.Add(new Model.Types.String.OctetString(value as string));
                        break;

                    case "rangeOfInteger":
                        // The range is handed over as a single string and is not split into bounds
                        // here, so its format is whatever the RangeOfInteger constructor accepts.
                        list.Add(new Model.Types.RangeOfInteger(value as string));
                        break;

                    case "resolution":
                        // As with ranges, the resolution arrives as one string and is not parsed
                        // here.
                        list.Add(new Model.Types.Resolution(value as string));
                        break;

                    case "textWithoutLanguage":
                        list.Add(new Model.Types.String.TextWithoutLanguage(value as string));
                        break;

                    case "uri":
                        // This is the model's Uri string type, not System.Uri, so nothing here
                        // checks that the text is a well-formed URI.
                        list.Add(new Model.Types.String.Uri(value as string));
                        break;

                    default:
                        // No syntax string in the table currently reaches this branch. A syntax
                        // added without a case would silently add nothing for each of its values.
                        break;
                }
            }
            return list;
        }

        /// <summary>
        /// Reverse of the enum lookup used in ResolveType. For example, ResolveEnum("job-state", 9)
        /// returns "completed". ResolveEnum("finishings-default", 20) returns null, because the
        /// table exists but has no entry 20. ResolveEnum("copies", 1) returns string.Empty, because
        /// there is no table. Callers therefore have to handle both null and empty.
        /// </summary>
        public static string ResolveEnum(string name, int value) 
        {
            // The name lookup is case sensitive, like the forward direction.
            if(EnumDictionary.TryGetValue(name, out var dict))
            {
                // FirstOrDefault scans the table linearly. When no entry matches, it returns the
                // default KeyValuePair, whose Key is null. Numbers are unique within each table,
                // so at most one entry can match.
                return dict.FirstOrDefault(x => x.Value == value).Key;
            }

            return string.Empty;
        }
    }
}

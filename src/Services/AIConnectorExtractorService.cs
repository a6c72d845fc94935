/*
 * Turns connector catalog PDFs into ExtractedConnector lists in three ways: plain page text, regex
 * matching over text the caller supplies, or sending the whole PDF to Claude's messages API with a
 * JSON schema. ExtractWithClaudeAsync reads the file itself and posts it base64-encoded to
 * AnthropicEndpoint, using the schema from BuildExtractionSchema. It then maps each returned JSON
 * item field by field, filling defaults where values are absent. The HTTP client is static and
 * shared by every instance, while the endpoint is set per instance. Both extractors build a fresh
 * list on each call and keep no other state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using IxdeLor.Models;

namespace IxdeLor.Services
{
    /// <summary>
    /// Connector spec extractor. Sends catalog PDFs to the Anthropic Claude API and parses the
    /// structured result; a regex-based extractor and plain PDF text extraction are also available.
    /// </summary>
    public class AIConnectorExtractorService
    {
        private const string AnthropicModel = "claude-sonnet-4-6";
        /// <summary>A provider stand-in on this machine, until the AI settings name another address.</summary>
        public const string DefaultAnthropicEndpoint = "http://localhost:8765/v1/messages";
        /// <summary>Messages endpoint, from the AI settings (ApiKeyStore.AnthropicEndpoint).</summary>
        public string AnthropicEndpoint { get; set; } = DefaultAnthropicEndpoint;
        private const string AnthropicVersion = "2023-06-01";

        /// <summary>Anthropic's hard limit per request.</summary>
        private const long MaxPdfBytes = 32L * 1024 * 1024; // 32 MB

        /// <summary>
        /// One static client serves every instance and call, so connections are reused; a request
        /// running past three minutes is cancelled by the timeout and SendAsync throws.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = System.TimeSpan.FromMinutes(3) };

        /// <summary>
        /// Progress payload for ExtractWithClaudeAsync; Progress is a fraction, reported only as
        /// 0.30, 0.50 and 0.90, so this class never reports completion itself.
        /// </summary>
        public class ProgressUpdate
        {
            public double Progress { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>Plain text extraction of every page.</summary>
        public string ExtractTextFromPdf(string pdfPath)
        {
            var sb = new StringBuilder();
            // Any exception while opening or reading is swallowed, so the caller gets whatever
            // pages were appended before the failure, or an empty string if the file could not be
            // opened, and no error is signalled.
            try
            {
                using (var document = PdfDocument.Open(pdfPath))
                {
                    int pageNum = 1;
                    foreach (Page page in document.GetPages())
                    {
                        // Each page is preceded by a '--- Page N ---' marker with N counting from
                        // 1; the embedded newlines plus AppendLine leave blank lines around it.
                        sb.AppendLine($"\n--- Page {pageNum} ---\n");
                        sb.AppendLine(page.Text);
                        pageNum++;
                    }
                }
            }
            catch (System.Exception) { }
            return sb.ToString();
        }

        /// <summary>
        /// Regex-based extractor for common vendor part-number formats.
        /// </summary>
        public List<ExtractedConnector> ExtractWithPatterns(string text)
        {
            // Runs every pattern over the whole text in list order; the first pattern that yields
            // a part number claims it, because later matches of the same number, in any letter
            // case, are skipped.
            var connectors = new List<ExtractedConnector>();

            // Each tuple is a regex and the manufacturer name given to its matches; group 1 is the
            // part number, group 2 is either a description or a position count, and the
            // three-group patterns put the count in group 3. Because the TE pattern comes first
            // and also accepts 'Circuit', '43025-0600 Micro-Fit Receptacle 6 Circuit' is labelled
            // TE Connectivity with description 'Micro-Fit Receptacle', positions 6 and gender
            // Female.
            var patterns = new[]
            {
                (@"(\d{3,7}[-]\d{1,4})\s*(?:[,\s]+)?([^\n\r,]{3,60}?)(?:[,\s]+)?(\d{1,3})\s*(?:Position|Pos|Way|Circuit|Pin|Contact)", "TE Connectivity"),
                (@"(\d{4,8}[-]?\d{0,4})\s*(?:[,\s]+)?([^\n\r,]{3,60}?)(?:[,\s]+)?(\d{1,3})\s*(?:Circuit|Ckt|Position|Pin|Way)", "Molex"),
                (@"(MS\d{4,5}[-]\d{1,3}[-]\d{1,3}[A-Z]*)\s*(?:[,\s]+)?([^\n\r]{5,50})", "Amphenol"),
                (@"(97[-]\d{4,5}[-]\d{1,3}[A-Z]*)\s*(?:[,\s]+)?([^\n\r]{5,50})", "Amphenol"),
                (@"(DT\d{2}[-]\d{1,3}[A-Z]*)\s*(?:[,\s]+)?([^\n\r]{5,50})", "Deutsch"),
                (@"(DTM\d{2}[-]\d{1,3}[A-Z]*)\s*(?:[,\s]+)?([^\n\r]{5,50})", "Deutsch"),
                (@"(HD\d{2}[-]\d{1,3}[-]\d{1,3}[A-Z]*)\s*(?:[,\s]+)?([^\n\r]{5,50})", "Deutsch"),
                (@"([A-Z]{2,3}[-]\d{1,2}[A-Z]*[-]?\d*)\s*(?:[,\s]+)?(\d{1,3})\s*(?:pin|way|position)", "JST"),
                (@"(\d{5,8})\s*(?:[,\s]+)?([^\n\r,]{3,60}?)(?:[,\s]+)?(\d{1,3})\s*(?:Way|Cavity|Position)", "Delphi"),
                (@"([A-Z0-9]{3,}[-][A-Z0-9]{2,})\s+(\d{1,3})\s*(?:Position|Way|Pin)", "Unknown"),
            };

            foreach (var (pattern, defaultMfr) in patterns)
            {
                Regex regex;
                // A pattern that fails to compile is skipped instead of aborting the whole
                // extraction.
                try { regex = new Regex(pattern, RegexOptions.IgnoreCase); }
                catch { continue; }

                foreach (Match match in regex.Matches(text))
                {
                    // Groups.Count counts the whole match as group 0, so a value of 2 means one
                    // capture group.
                    if (match.Groups.Count < 2) continue;

                    string partNumber = match.Groups[1].Value.Trim();
                    if (string.IsNullOrEmpty(partNumber)) continue;
                    // A linear scan over the results so far; a duplicate is dropped, not merged
                    // with the earlier entry.
                    if (connectors.Any(c => c.PartNumber.Equals(partNumber, System.StringComparison.OrdinalIgnoreCase))) continue;

                    string description = "";
                    string positions = "";
                    if (match.Groups.Count > 2)
                    {
                        string remainder = match.Groups[2].Value.Trim();
                        // A short all-digit group 2, as in the JST and Unknown patterns, is the
                        // position count, so the description falls back to '<manufacturer>
                        // Connector'; anything else is kept as description text.
                        if (remainder.Length <= 3 && remainder.All(char.IsDigit))
                        {
                            positions = remainder;
                            description = defaultMfr + " Connector";
                        }
                        else
                        {
                            description = remainder;
                        }
                    }
                    // For the TE, Molex and Delphi patterns the count comes from group 3.
                    if (string.IsNullOrEmpty(positions) && match.Groups.Count > 3)
                        positions = match.Groups[3].Value.Trim();

                    // Amphenol and Deutsch patterns capture no count, so it is searched for inside
                    // the description; 'Plug 12 Way' gives 12.
                    if (string.IsNullOrEmpty(positions) && !string.IsNullOrEmpty(description))
                    {
                        var pm = Regex.Match(description, @"(\d{1,3})\s*(?:Position|Pos|Way|Pin|Circuit|Contact)", RegexOptions.IgnoreCase);
                        if (pm.Success) positions = pm.Groups[1].Value;
                    }

                    // Runs of whitespace, including line breaks, collapse to single spaces; a
                    // description that ends up empty falls back to the manufacturer default.
                    description = Regex.Replace(description, @"\s+", " ").Trim();
                    if (string.IsNullOrEmpty(description)) description = defaultMfr + " Connector";

                    // Only counts that parse as 1 to 200 are kept, so an Amphenol or Deutsch match
                    // with no count in its text is dropped; the pin list is just '1' to N and Rows
                    // is always 1 on this path.
                    if (int.TryParse(positions, out var posCount) && posCount > 0 && posCount <= 200)
                    {
                        connectors.Add(new ExtractedConnector
                        {
                            PartNumber = partNumber,
                            Manufacturer = defaultMfr,
                            Description = description,
                            Positions = positions,
                            Rows = 1,
                            Gender = DetermineGender(description),
                            PinConfiguration = Enumerable.Range(1, posCount).Select(i => i.ToString()).ToList()
                        });
                    }
                }
            }

            return connectors;
        }

        /// <summary>
        /// Case-insensitive keyword test; Male is checked first, so 'plug socket' gives Male, and
        /// 'male' must be a whole word so that 'female' does not match it.
        /// </summary>
        private static string DetermineGender(string description)
        {
            var desc = description.ToLowerInvariant();
            if (desc.Contains("plug") || Regex.IsMatch(desc, @"\bmale\b")) return "Male";
            if (desc.Contains("receptacle") || desc.Contains("socket") || desc.Contains("female")) return "Female";
            return "Unknown";
        }

        /// <summary>
        /// Send the PDF directly to Claude with a JSON schema that structures the output.
        /// </summary>
        public async Task<List<ExtractedConnector>> ExtractWithClaudeAsync(
            string pdfPath,
            string apiKey,
            IProgress<ProgressUpdate>? progress = null,
            CancellationToken ct = default)
        {
            // A blank key, a missing file or a file over MaxPdfBytes (33,554,432 bytes) throws
            // before any read or network call.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new System.InvalidOperationException("Anthropic API key not configured.");
            var fi = new FileInfo(pdfPath);
            if (!fi.Exists) throw new FileNotFoundException("PDF not found", pdfPath);
            // The size is shown in whole MB by integer division, so a 40,000,000-byte file is
            // reported as 38 MB.
            if (fi.Length > MaxPdfBytes)
                throw new System.InvalidOperationException(
                    $"PDF is {fi.Length / 1024 / 1024} MB; Anthropic accepts up to 32 MB.");

            progress?.Report(new ProgressUpdate { Progress = 0.30, Message = "Encoding PDF..." });
            // The whole file is held in memory and then again as base64 text, about 4/3 of the
            // byte count; ct can cancel the read.
            var bytes = await File.ReadAllBytesAsync(pdfPath, ct).ConfigureAwait(false);
            string base64 = System.Convert.ToBase64String(bytes);

            progress?.Report(new ProgressUpdate { Progress = 0.50, Message = "Calling Claude..." });

            // Sets the allowed item types, the manufacturer naming rules, the gender mapping and
            // null for unseen fields; its item types and genders match the enums in
            // BuildExtractionSchema.
            const string systemPrompt =
@"You are an expert at extracting electrical-component specifications from manufacturer datasheets and catalogs.

Read the catalog carefully — including tables, diagrams, page headers, and scanned pages — to extract every distinct electrical component (connectors, terminals, splices, etc.). Skip accessories, tools, and tooling kits.

ITEM TYPE (required, must be exactly one of: Connector, Header, Socket, Terminal, Splice, Other):
- Connector — multi-pin housings (plugs, receptacles, multi-cavity housings)
- Header — PCB pin headers, board-mount male pin strips
- Socket — PCB sockets, board-mount female receptacles
- Terminal — single-contact items: ring/eye/spade lugs, blade terminals, fork terminals, single contacts, GROUNDING LUGS / EARTH TERMINALS (M5/M6/M8 etc.) ALWAYS go here, NOT 'Connector'
- Splice — wire splice barrels, butt splices, crimp splices joining wires together
- Other — anything that doesn't fit above

MANUFACTURER IDENTIFICATION (read this carefully):
- The manufacturer for the entire catalog is almost always shown on the cover, page header, or footer. Use that exact name verbatim.
- NEVER combine manufacturer names. 'TE/AMP' is wrong; 'AMP (a TE brand)' is wrong; '3M/Molex' is wrong. Pick ONE name — whichever appears most prominently on the catalog itself.
- NEVER append parenthetical descriptors like '(Japanese)', '(Auto)', '(OEM)' to the manufacturer.
- If you cannot reliably identify the manufacturer from the catalog text or branding, set it to 'Unknown' — DO NOT GUESS.
- Use part-number patterns ONLY as supporting evidence:
    Yazaki     — 7XXX-XXXX, often -XX suffix; series names like '025','048','058','070','090','187','250'; '0.64' / '1.5' / '2.3' contact size prefixes
    Sumitomo   — 6098-XXXX, 6189-XXXX, 6188-XXXX; HX/TS/MT/HM series
    TE/AMP     — 1-XXXXXX-X, 2-XXXXXX-X; Junior Power Timer, Mate-N-Lok, MCP, AMPSEAL
    Molex      — XXXXX-XXXX (e.g. 43025-0600); Mini-Fit, Micro-Fit, MX, KK
    Deutsch    — DT04-XP, DTM, HDP20, HD30 prefixes
    Amphenol   — MS3-XXXX, 97-XXXX prefixes
    JST        — XH, EH, PH, ZH, SM, GH, BM letter prefixes
    Hirose     — DF11, DF13, FH series
    Aptiv/Delphi — 5–8 numeric digits, sometimes with -XX suffix

GENDER MAPPING:
- 'Plug' → 'Male'
- 'Receptacle' or 'Socket' → 'Female'
- Otherwise 'Unknown'

OTHER:
- Default rows to 1 when not stated.
- Use null for fields not visible on the datasheet — do not guess pitch, current, voltage, etc.";

            string userPrompt =
                "Extract every connector from the attached catalog PDF and return them in the structured JSON schema. " +
                "For pinConfiguration return labels like ['1','2','3',...] sized to positions when no explicit pin names are shown.";

            var schema = BuildExtractionSchema();

            // The PDF goes in as a base64 'document' block ahead of the text instruction in one
            // user message, max_tokens caps the reply length, and output_config carries the
            // schema. Newtonsoft serialises the anonymous members under these exact names, so they
            // must keep the API's snake_case.
            var body = new
            {
                model = AnthropicModel,
                max_tokens = 16384,
                system = systemPrompt,
                messages = new object[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new
                            {
                                type = "document",
                                source = new
                                {
                                    type = "base64",
                                    media_type = "application/pdf",
                                    data = base64
                                }
                            },
                            new
                            {
                                type = "text",
                                text = userPrompt
                            }
                        }
                    }
                },
                output_config = new { format = new { type = "json_schema", schema = schema } }
            };

            // The key and version headers go on each request message, since the shared client is
            // created without default headers.
            using var req = new HttpRequestMessage(HttpMethod.Post, AnthropicEndpoint);
            req.Headers.Add("x-api-key", apiKey);
            req.Headers.Add("anthropic-version", AnthropicVersion);
            req.Content = new StringContent(JsonConvert.SerializeObject(body),
                                             System.Text.Encoding.UTF8, "application/json");

            // The body is read as text before the status check so that an error reply can be
            // inspected too.
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var jsonText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // The API's error.message is used when the body is JSON with that field; otherwise the
            // message holds only the numeric status, e.g. 'Claude API error: HTTP 400'.
            if (!resp.IsSuccessStatusCode)
            {
                // Surface the API error message instead of "HTTP 400" alone.
                string detail = $"HTTP {(int)resp.StatusCode}";
                try
                {
                    var errJson = JObject.Parse(jsonText);
                    var msg = errJson["error"]?["message"]?.ToString();
                    if (!string.IsNullOrEmpty(msg)) detail = msg!;
                }
                catch { /* fall back to HTTP code */ }
                throw new System.InvalidOperationException("Claude API error: " + detail);
            }

            progress?.Report(new ProgressUpdate { Progress = 0.90, Message = "Parsing response..." });
            var obj = JObject.Parse(jsonText);
            // The first content block is expected to hold the schema-shaped JSON as a string; a
            // missing block or blank text throws, and non-JSON text throws from the parse that
            // follows.
            var text = obj["content"]?[0]?["text"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(text))
                throw new System.InvalidOperationException("Claude returned an empty response.");

            // Schema is enforced by the structured output; inner text is already a JSON object.
            var result = JObject.Parse(text);
            // A missing or non-array 'connectors' gives an empty list instead of an error.
            var arr = result["connectors"] as JArray ?? new JArray();

            var list = new List<ExtractedConnector>();
            foreach (JToken c in arr)
            {
                // Items without a part number are skipped; unlike the regex path, repeated part
                // numbers are kept as separate entries.
                string pn = c["partNumber"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(pn)) continue;
                string pos = c["positions"]?.ToString() ?? "";
                // A missing or non-numeric count leaves posCount at 0, which only affects the
                // fallback pin list, where Max(0, 1) still gives ['1']; Positions keeps the raw
                // string.
                int.TryParse(pos, out var posCount);
                var pin = c["pinConfiguration"] is JArray parr
                    ? parr.Select(t => t.ToString()).ToList()
                    : Enumerable.Range(1, System.Math.Max(posCount, 1)).Select(i => i.ToString()).ToList();

                // An explicit JSON null becomes an empty string through ToString, which the second
                // check maps to Connector; the same applies to manufacturer and gender, which fall
                // back to Unknown only when the key is absent.
                string itemType = c["itemType"]?.ToString() ?? "Connector";
                if (string.IsNullOrEmpty(itemType)) itemType = "Connector";

                // The nullable spec fields map a JSON null token to null and otherwise convert
                // with ToObject, and an absent key also yields null through the ?. chain;
                // mountingType goes through NullIfEmpty so blank text is stored as null.
                list.Add(new ExtractedConnector
                {
                    PartNumber = pn,
                    Manufacturer = c["manufacturer"]?.ToString() ?? "Unknown",
                    Description = c["description"]?.ToString() ?? "",
                    Type = itemType,
                    Positions = pos,
                    Rows = c["rows"]?.ToObject<int?>() ?? 1,
                    Gender = c["gender"]?.ToString() ?? "Unknown",
                    PinConfiguration = pin,
                    // AI cloud fields — null when model can't read the datasheet (better than fake data).
                    MountingType = NullIfEmpty(c["mountingType"]?.ToString()),
                    PitchMm = c["pitchMm"]?.Type == JTokenType.Null ? null : c["pitchMm"]?.ToObject<double?>(),
                    IsSealed = c["isSealed"]?.Type == JTokenType.Null ? null : c["isSealed"]?.ToObject<bool?>(),
                    VoltageRating = c["voltageRating"]?.Type == JTokenType.Null ? null : c["voltageRating"]?.ToObject<int?>(),
                    CurrentRating = c["currentRating"]?.Type == JTokenType.Null ? null : c["currentRating"]?.ToObject<double?>(),
                    TempMinC = c["tempMinC"]?.Type == JTokenType.Null ? null : c["tempMinC"]?.ToObject<double?>(),
                    TempMaxC = c["tempMaxC"]?.Type == JTokenType.Null ? null : c["tempMaxC"]?.ToObject<double?>(),
                });
            }

            return list;
        }

        /// <summary>
        /// Normalises empty/whitespace strings returned by the model to null.
        /// </summary>
        private static string? NullIfEmpty(string? s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>JSON schema passed to Claude to enforce output structure.</summary>
        private static object BuildExtractionSchema()
        {
            // Every property is required and additionalProperties is false at both levels, so each
            // item must carry all fifteen keys; nullable fields use a type array such as
            // ['number','null'] so they must be present but may be null. '@enum' is only the C#
            // escape for a keyword and serialises as 'enum'.
            return new
            {
                type = "object",
                properties = new
                {
                    connectors = new
                    {
                        type = "array",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                partNumber    = new { type = "string" },
                                manufacturer  = new { type = "string" },
                                description   = new { type = "string" },
                                itemType      = new { type = "string", @enum = new[] { "Connector", "Header", "Socket", "Terminal", "Splice", "Other" } },
                                positions     = new { type = "string" },
                                rows          = new { type = "integer" },
                                gender        = new { type = "string", @enum = new[] { "Male", "Female", "Unknown" } },
                                pinConfiguration = new
                                {
                                    type = "array",
                                    items = new { type = "string" }
                                },
                                // Specification fields — null where not legible on the datasheet.
                                mountingType   = new { type = new[] { "string", "null" } },
                                pitchMm        = new { type = new[] { "number", "null" } },
                                isSealed       = new { type = new[] { "boolean", "null" } },
                                voltageRating  = new { type = new[] { "integer", "null" } },
                                currentRating  = new { type = new[] { "number", "null" } },
                                tempMinC       = new { type = new[] { "number", "null" } },
                                tempMaxC       = new { type = new[] { "number", "null" } },
                            },
                            required = new[] {
                                "partNumber", "manufacturer", "description", "itemType",
                                "positions", "rows", "gender", "pinConfiguration",
                                "mountingType", "pitchMm", "isSealed",
                                "voltageRating", "currentRating", "tempMinC", "tempMaxC"
                            },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "connectors" },
                additionalProperties = false
            };
        }
    }
}

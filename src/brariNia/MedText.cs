/*
 * Turns stored medical field values into display text, and supplies two SQL fragments for queries
 * over visit and form tables. PrettyCore trims the value, maps null-like and boolean markers, and
 * then picks a path by the first characters. RTF goes either through WPF's RTF reader or through
 * the hand-written RtfToPlain scanner. Markup with tab/col elements is flattened into rows, and
 * anything else is returned trimmed. RtfToPlain walks the RTF once, tracking group depth so it can
 * drop whole header and destination groups while emitting text, escapes and Unicode characters.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Windows.Documents;
using System.Text.RegularExpressions;

namespace brariNia
{
    /// <summary>
    /// ყველა სამედიცინო ტექსტის ერთადერთი გასუფთავება (Pretty).
    /// </summary>
    internal static class MedText
    {
        /// <summary>
        /// SQL expression giving a sortable day for v.created. A value shaped dd/mm/yyyy... is
        /// rearranged to yyyy-mm-dd using substr positions 7, 4 and 1. Any other value has
        /// underscores turned into spaces and keeps its first 10 characters. In LIKE each
        /// underscore matches any single character, so the test checks only the slash positions and
        /// the minimum length.
        /// </summary>
        internal const string MV_DAY = "(CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)";
        /// <summary>
        /// SQL condition matching a form name that contains the code with either an ASCII hyphen or
        /// an en dash, or that contains a fixed Georgian phrase.
        /// </summary>
        internal const string EXAM_FORM_SQL = "(f.name LIKE '%200-5%' OR f.name LIKE '%200–5%' OR f.name LIKE '%გასინჯვის ფურცელ%')";
        /// <summary>
        /// Foreground variant: RTF goes through WPF's FlowDocument reader, and on this path the
        /// result is never null.
        /// </summary>
        internal static string Pretty(string raw) => PrettyCore(raw, false);

        internal static string PrettyCore(string raw, bool bg)
        {
            // Null input is treated as empty, so the result here is an empty string rather than
            // null.
            string t = (raw ?? "").Trim();
            if (t == "" || t.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return "";
            // Boolean text is compared case-insensitively: True maps to a fixed Georgian word and
            // False to empty.
            if (t.Equals("True", StringComparison.OrdinalIgnoreCase)) return "დიახ";
            if (t.Equals("False", StringComparison.OrdinalIgnoreCase)) return "";
            try
            {
                if (t.StartsWith("{\\rtf", StringComparison.Ordinal))
                {
                    // With bg set, the RTF is converted by RtfToPlain without creating any WPF
                    // objects. The result becomes null when conversion failed or when it still
                    // holds a backslash followed by lowercase letters, a leftover control word.
                    // Callers of the bg path must therefore accept null.
                    if (bg) { var p = RtfToPlain(t); return (p != null && !Regex.IsMatch(p, @"\\[a-z]+")) ? p : null; }
                    // Loading into the range of an empty FlowDocument lets WPF's RTF reader parse
                    // the whole text. The text is UTF-8 encoded, which gives the same bytes for
                    // ASCII-only RTF.
                    var fd = new FlowDocument();
                    var range = new TextRange(fd.ContentStart, fd.ContentEnd);
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(t));
                    range.Load(ms, System.Windows.DataFormats.Rtf);
                    return range.Text.Trim();
                }
                // Markup path: each <tab> element becomes one output line whose <colN> cells are
                // HTML-decoded, trimmed and joined with an em dash. Empty cells are dropped and a
                // row with no cells is omitted. For example, <tab><col1>A</col1><col2>
                // </col2><col3>B&amp;C</col3></tab> gives "A — B&C".
                if (t.StartsWith("<"))
                {
                    var rows = new System.Collections.Generic.List<string>();
                    foreach (Match m in Regex.Matches(t, @"<tab>(.*?)</tab>", RegexOptions.Singleline))
                    {
                        // The closing tag's number is not tied to the opening one, and the lazy
                        // match stops at the first closing col tag.
                        var parts = Regex.Matches(m.Groups[1].Value, @"<col\d+>(.*?)</col\d+>", RegexOptions.Singleline)
                                         .Select(c => WebUtility.HtmlDecode(c.Groups[1].Value).Trim()).Where(c => c != "");
                        var row = string.Join(" — ", parts);
                        if (row != "") rows.Add(row);
                    }
                    if (rows.Count > 0) return string.Join("\n", rows);
                    // With no table rows, every tag is replaced by a space and entities are
                    // decoded, so tag boundaries still separate words.
                    return WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]+>", " ")).Trim();
                }
            }
            catch { /* fallback */ }
            // Reached for plain text and whenever parsing throws, so a malformed RTF or markup
            // value is shown as its trimmed raw text.
            return t;
        }

        // Minimal RTF → plain text: strips font/color/style tables, control words
        // (including \uN = UTF-16 unit + its ANSI fallback), and nested groups.
        internal static string RtfToPlain(string rtf)
        {
            try
            {
                var sb = new StringBuilder(rtf.Length);
                // depth counts open braces. skipDepth holds the depth of the group being
                // discarded, or -1 while text is being emitted.
                int len = rtf.Length, i = 0, depth = 0;
                int skipDepth = -1;   // skipping \* destination groups
                int uc = 1;           // bytes each \u read has to skip after it
                while (i < len)
                {
                    char c = rtf[i];
                    if (c == '{')
                    {
                        depth++; i++;
                        // A group can become a skipped destination only if a control word follows
                        // its brace directly, and only while nothing is already being skipped.
                        // Inner groups of a skipped group therefore leave skipDepth at the outer
                        // level.
                        if (skipDepth < 0 && i < len && rtf[i] == '\\')
                        {
                            // A {\* group is an ignorable destination and is discarded entirely.
                            if (i + 1 < len && rtf[i + 1] == '*') { skipDepth = depth; }
                            else
                            {
                                int ws = i + 1; while (ws < len && char.IsLetter(rtf[ws])) ws++;
                                string word = rtf.Substring(i + 1, ws - i - 1);
                                // Header tables, metadata, field instructions, pictures and
                                // similar destination groups carry no visible text, so they are
                                // dropped until their closing brace.
                                if (word is "fonttbl" or "rsidtbl" or "fldinst" or "colortbl" or "xmlnstbl" or "stylesheet" or "info" or "pict" or "object" or "header" or "footer" or "pntext" or "listtable" or "themedata" or "datastore" or "listoverridetable" or "colorschememapping" or "latentstyles") skipDepth = depth;
                            }
                        }
                        // The control word itself is not consumed here. The next loop pass reads
                        // it as a normal control word, and skipDepth suppresses its output.
                        continue;
                    }
                    // The brace that closes the recorded depth ends the skip.
                    if (c == '}') { if (skipDepth == depth) skipDepth = -1; depth--; i++; continue; }
                    if (c == '\\')
                    {
                        // A lone trailing backslash ends the scan.
                        if (i + 1 >= len) break;
                        char n = rtf[i + 1];
                        if (n == '\'') // \'hh hex byte
                        {
                            // The hex byte's value is used directly as the character code, so \'e9
                            // yields U+00E9. Invalid hex skips only the backslash and the quote.
                            if (i + 3 < len && int.TryParse(rtf.Substring(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out int hv))
                            { if (skipDepth < 0) sb.Append((char)hv); i += 4; }
                            else i += 2;
                            continue;
                        }
                        if (n == 'u' && i + 2 < len && (char.IsDigit(rtf[i + 2]) || rtf[i + 2] == '-'))
                        {
                            int e = i + 2; if (rtf[e] == '-') e++; while (e < len && char.IsDigit(rtf[e])) e++;
                            int uv = int.Parse(rtf.Substring(i + 2, e - i - 2)); if (uv < 0) uv += 65536;
                            if (skipDepth < 0) sb.Append((char)uv);
                            if (e < len && rtf[e] == ' ') e++;   // the control-word terminator space, not a fallback byte
                            for (int k = 0; k < uc && e < len; k++)
                            {
                                if (rtf[e] == '\\' && e + 1 < len && rtf[e + 1] == '\'') { e += 4; continue; }
                                if (rtf[e] == '{' || rtf[e] == '}' || rtf[e] == '\\') break;
                                e++;
                            }
                            i = e; continue;
                        }
                        // An escaped backslash or brace is literal text.
                        if (n == '\\' || n == '{' || n == '}') { if (skipDepth < 0) sb.Append(n); i += 2; continue; }
                        // \~ (non-breaking space) and \_ (non-breaking hyphen) are emitted as a
                        // plain space and a plain hyphen.
                        if (n == '~') { if (skipDepth < 0) sb.Append(' '); i += 2; continue; }
                        if (n == '_') { if (skipDepth < 0) sb.Append('-'); i += 2; continue; }
                        // A control word is its letters, an optional signed number and one
                        // optional terminating space, all consumed together. For \fs24, word is fs
                        // and val is 24.
                        if (char.IsLetter(n))
                        {
                            int ws = i + 1; while (ws < len && char.IsLetter(rtf[ws])) ws++;
                            string word = rtf.Substring(i + 1, ws - i - 1);
                            int we = ws;
                            bool neg = false;
                            if (we < len && rtf[we] == '-') { neg = true; we++; }
                            int ne = we; while (ne < len && char.IsDigit(rtf[ne])) ne++;
                            bool hasNum = ne > we;
                            int val = hasNum ? int.Parse(rtf.Substring(we, ne - we)) * (neg ? -1 : 1) : 0;
                            if (ne < len && rtf[ne] == ' ') ne++; // the control-word terminator space
                            if (word == "uc" && hasNum)
                            {
                                uc = val;
                            }
                            else if (skipDepth < 0)
                            {
                                // Only the words listed here produce output; every other control
                                // word, such as formatting, is dropped.
                                switch (word)
                                {
                                    case "par": case "row": case "line": sb.Append('\n'); break;
                                    case "tab": case "cell": sb.Append('\t'); break;
                                    case "bullet": sb.Append('•'); break;
                                    case "emdash": case "endash": sb.Append('-'); break;
                                    case "lquote": case "rquote": sb.Append('\''); break;
                                    case "ldblquote": case "rdblquote": sb.Append('"'); break;
                                }
                            }
                            i = ne;
                        }
                        else { i += 2; }
                        continue;
                    }
                    if (c == '\r' || c == '\n') { i++; continue; } // RTF word-wraps its own source lines; only \par is a paragraph break
                    if (skipDepth < 0) sb.Append(c);
                    i++;
                }
                return sb.ToString().Trim();
            }
            catch { return null; }
        }
    }
}

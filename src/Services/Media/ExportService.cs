/*
 * Turns transcript text, whose lines may begin with speaker labels and bracketed timestamps, into
 * display text, plain text, Word documents, and SRT or WebVTT subtitle files. One static bracket
 * regex handles timestamps: OffsetTimestamps uses it to shift tags by a chunk offset, and BuildSrt
 * uses it to find the tags that open cues. BuildVtt is built from BuildSrt's output. Both Word
 * exports send the transcript through AppendTranscriptParagraphs, which bolds recognized labels,
 * and each builds one body in order and saves it once inside its using block. Each method given an
 * output path deletes any file already there before writing.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;

namespace CytaNor.Services.Media
{
    public class ExportService
    {
        /// <summary>
        /// Rewrites transcript text so that each speaker label or timestamp tag starts its own
        /// line. Null or whitespace input returns an empty string, and the result uses CRLF line
        /// endings. Example: "**Konuşmacı 1:** Merhaba [00:05] Speaker 2: Evet" becomes "Konuşmacı
        /// 1: Merhaba", CRLF, "[00:05] Speaker 2: Evet".
        /// </summary>
        public string NormalizeSpeakerBlocksForDisplay(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // NFC composition comes first, so precomposed and decomposed Turkish letters both
            // match the literal label alternatives below. All line endings become "\n", so the
            // later patterns handle only one break character.
            string normalized = text.Normalize(NormalizationForm.FormC)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
            // Zero-width characters and the byte order mark are removed, since one sitting between
            // a keyword and its number would stop the label patterns from matching.
            normalized = Regex.Replace(normalized, @"[\u200B\u200C\u200D\u2060\uFEFF]", string.Empty);
            // Drops one to three asterisks of emphasis around a label such as "Speaker 2:" or
            // "Şahıs A -", keeping only the label. The keyword must be followed by digits or a
            // single ASCII letter.
            normalized = Regex.Replace(
                normalized,
                @"\*{1,3}\s*((?:Şah[ıi]s|Sahis|Kişi|Kisi|Konuşmac[ıi]|Konusmaci|Speaker)\s*(?:\d+|[A-Za-z])\s*[:：-]?)\s*\*{1,3}",
                "$1",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Same asterisk removal for a bare timestamp tag: "[mm:ss]", "[h:mm:ss]" or a range
            // such as "[00:05 - 00:09]".
            normalized = Regex.Replace(
                normalized,
                @"\*{1,3}\s*((?:\[\s*\d{1,2}:\d{2}(?::\d{2})?(?:\s*-\s*\d{1,2}:\d{2}(?::\d{2})?)?\s*\]))\s*\*{1,3}",
                "$1",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Four label forms, tried in order: timestamp then speaker, speaker then timestamp,
            // speaker alone, timestamp alone. The combined forms come first, so a timestamp and
            // its neighbouring speaker are captured as one unit. Speaker forms need a trailing
            // ":", fullwidth "：" or "-".
            string speakerOrTimestampPattern =
                @"(?:(?:(?:\[\s*\d{1,2}:\d{2}(?::\d{2})?(?:\s*-\s*\d{1,2}:\d{2}(?::\d{2})?)?\s*\])\s*(?:Şah[ıi]s|Sahis|Kişi|Kisi|Konuşmac[ıi]|Konusmaci|Speaker)\s*(?:\d+|[A-Za-z])\s*[:：-])|" +
                @"(?:(?:Şah[ıi]s|Sahis|Kişi|Kisi|Konuşmac[ıi]|Konusmaci|Speaker)\s*(?:\d+|[A-Za-z])\s*(?:\[\s*\d{1,2}:\d{2}(?::\d{2})?(?:\s*-\s*\d{1,2}:\d{2}(?::\d{2})?)?\s*\])\s*[:：-])|" +
                @"(?:(?:Şah[ıi]s|Sahis|Kişi|Kisi|Konuşmac[ıi]|Konusmaci|Speaker)\s*(?:\d+|[A-Za-z])\s*[:：-])|" +
                @"(?:(?:\[\s*\d{1,2}:\d{2}(?::\d{2})?(?:\s*-\s*\d{1,2}:\d{2}(?::\d{2})?)?\s*\]))" +
                @")";
            // Puts a line break before every label that is not at the very start of the text,
            // collapsing the surrounding whitespace, existing breaks included, into one "\n" with
            // one space after the label. Without RegexOptions.Multiline, the ^ in the lookbehind
            // means only the start of the text. Its second branch also spares a label that
            // directly follows a leading bracket tag, so "[00:01] Speaker 1:" at the start stays
            // together.
            normalized = Regex.Replace(
                normalized,
                @"(?<!^|^\[[^\]\n]*\]\s*)\s*(" + speakerOrTimestampPattern + @")\s*",
                "\n$1 ",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // The previous step skips a label at the start of the text, so that label gets its
            // single trailing space here.
            normalized = Regex.Replace(
                normalized,
                @"^(" + speakerOrTimestampPattern + @")\s*",
                "$1 ",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Spaces and tabs at line ends are removed first, then runs of line breaks are
            // collapsed, so the result has no empty lines.
            normalized = Regex.Replace(normalized, @"[ \t]+\n", "\n");
            normalized = Regex.Replace(normalized, @"\n{2,}", "\n");

            // Trimmed and converted back to CRLF, because all the internal work used "\n".
            return normalized.Trim().Replace("\n", "\r\n");
        }

        /// <summary>
        /// Group 1 is the start time, group 2 the separator text around "-", and group 3 the
        /// optional end time. Whitespace just inside the brackets is allowed but not captured.
        /// </summary>
        private static readonly Regex TimestampTagRegex = new Regex(
            @"\[\s*(\d{1,2}:\d{2}(?::\d{2})?)(?:(\s*-\s*)(\d{1,2}:\d{2}(?::\d{2})?))?\s*\]",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Parça-içi zaman damgalarını, parça global başlangıcına eklenerek tam dosya zamanına çevirir.
        /// "[00:00:05]" + offset 1800 → "[00:30:05]". Aralıklar ("[00:00:05-00:00:08]") desteklenir.
        /// </summary>
        public static string OffsetTimestamps(string text, double offsetSeconds)
        {
            // Null or empty text, or a non-positive offset, returns the input as it is. A chunk at
            // offset 0 therefore keeps its "[mm:ss]" form instead of being rewritten as hh:mm:ss.
            if (string.IsNullOrEmpty(text) || offsetSeconds <= 0d)
                return text;
            return TimestampTagRegex.Replace(text, m =>
            {
                // Each time in a tag is shifted on its own. A range keeps its original separator,
                // while whitespace just inside the brackets is dropped. Example: "[01:05 - 01:10]"
                // with offset 60 becomes "[00:02:05 - 00:02:10]".
                string start = ShiftTime(m.Groups[1].Value, offsetSeconds);
                if (!m.Groups[3].Success)
                    return $"[{start}]";
                string end = ShiftTime(m.Groups[3].Value, offsetSeconds);
                return $"[{start}{m.Groups[2].Value}{end}]";
            });
        }

        /// <summary>
        /// mm:ss veya hh:mm:ss biçimli zaman damgasını saniyeye çevirir; geçersizse null döner.
        /// </summary>
        public static double? ParseTimestampSeconds(string value)
        {
            // Two parts are read as minutes:seconds and three as hours:minutes:seconds. Any other
            // count, or a part that is not an integer, gives null. Parts are not range-checked, so
            // "1:02:03" yields 3723 and "00:75" yields 75.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            string[] split = value.Trim().Split(':');
            int hours = 0, minutes, seconds;
            if (split.Length == 2)
            {
                if (!int.TryParse(split[0], out minutes) || !int.TryParse(split[1], out seconds))
                    return null;
            }
            else if (split.Length == 3)
            {
                if (!int.TryParse(split[0], out hours) || !int.TryParse(split[1], out minutes) || !int.TryParse(split[2], out seconds))
                    return null;
            }
            else
            {
                return null;
            }
            // Multiplying by double literals keeps a large hour value from overflowing int
            // arithmetic.
            return hours * 3600d + minutes * 60d + seconds;
        }

        private static string ShiftTime(string value, double offsetSeconds)
        {
            // A value that cannot be parsed is returned unchanged, so that part of the tag stays
            // as written.
            double? secs = ParseTimestampSeconds(value);
            if (!secs.HasValue)
                return value;
            // Rounding to whole seconds keeps a fractional offset from producing sub-second values
            // that the hh:mm:ss output would silently drop.
            double shifted = Math.Round(secs.Value + offsetSeconds);
            var t = TimeSpan.FromSeconds(shifted);
            // TotalHours is used so that hours keep counting past 23; for example, 90000 seconds
            // gives "25:00:00". The output always has three parts, even for "mm:ss" input.
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }

        public void SaveAsTxt(string filePath, string text)
        {
            // Any existing file is deleted first. The text is then written as UTF-8 with a byte
            // order mark, with null text treated as empty.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // UTF-8 ile kaydet
            File.WriteAllText(filePath, text ?? string.Empty, new UTF8Encoding(true));
        }

        /// <summary>
        /// Yerel kaynak ses dosyasının SHA-256 özetini metnin sonuna ekler.
        /// </summary>
        public static string AppendSourceHashFooter(string text, string sourceFileName, string sha256)
        {
            // Without a hash, the text comes back unchanged, with null turned into empty.
            // Otherwise, trailing whitespace is trimmed and a blank line, a "---" rule, a
            // file-name line and a hash line are appended. These use CRLF if the text already
            // contains one, otherwise "\n".
            if (string.IsNullOrWhiteSpace(sha256))
                return text ?? string.Empty;
            string eol = (text ?? string.Empty).Contains("\r\n") ? "\r\n" : "\n";
            return (text ?? string.Empty).TrimEnd() + eol + eol + "---" + eol
                + "Kaynak dosya: " + (sourceFileName ?? string.Empty) + eol
                + "SHA-256: " + sha256;
        }

        /// <summary>
        /// Builds a single-body Word document. A centred header is added when a media name is
        /// given, then the transcript paragraphs, then a hash block when a hash is given. The
        /// header shows the current local time, so two exports of the same text differ.
        /// </summary>
        public void SaveAsDocx(string filePath, string text, string sourceMediaFileName = null, string sourceSha256 = null)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // Save inside the using block writes the document part; disposing the package then
            // finishes and closes the file.
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                mainPart.Document = new Document();
                Body body = mainPart.Document.AppendChild(new Body());

                if (!string.IsNullOrWhiteSpace(sourceMediaFileName))
                {
                    // Başlık: büyük, kalın, ortalı
                    Paragraph titlePara = body.AppendChild(new Paragraph());
                    // Spacing values are in twentieths of a point, so "120" here is 6 pt after the
                    // title and "240" below is 12 pt after the info line.
                    ParagraphProperties titleProps = new ParagraphProperties
                    {
                        Justification = new Justification { Val = JustificationValues.Center },
                        SpacingBetweenLines = new SpacingBetweenLines { After = "120" }
                    };
                    titlePara.ParagraphProperties = titleProps;
                    Run titleRun = titlePara.AppendChild(new Run());
                    titleRun.RunProperties = new RunProperties
                    {
                        Bold = new Bold(),
                        FontSize = new FontSize { Val = "32" }, // 16pt
                        Color = new Color { Val = "4F46E5" },
                        RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
                    };
                    titleRun.AppendChild(new Text("SES DÖKÜM RAPORU"));

                    // Kaynak ve tarih bilgisi
                    Paragraph infoPara = body.AppendChild(new Paragraph());
                    ParagraphProperties infoProps = new ParagraphProperties
                    {
                        Justification = new Justification { Val = JustificationValues.Center },
                        SpacingBetweenLines = new SpacingBetweenLines { After = "240" }
                    };
                    infoPara.ParagraphProperties = infoProps;
                    Run infoRun = infoPara.AppendChild(new Run());
                    infoRun.RunProperties = new RunProperties
                    {
                        Italic = new Italic(),
                        FontSize = new FontSize { Val = "19" }, // 9.5pt
                        Color = new Color { Val = "64748B" },
                        RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
                    };
                    infoRun.AppendChild(new Text($"Kaynak Dosya: {sourceMediaFileName}  |  Döküm Tarihi: {DateTime.Now:dd.MM.yyyy HH:mm}"));

                    // Ayırıcı çizgi
                    Paragraph sepPara = body.AppendChild(new Paragraph());
                    // An empty paragraph with only a bottom border draws the rule between the
                    // header and the transcript. Border Size is in eighths of a point, so 6 means
                    // 0.75 pt.
                    ParagraphProperties sepProps = new ParagraphProperties
                    {
                        ParagraphBorders = new ParagraphBorders
                        {
                            BottomBorder = new BottomBorder
                            {
                                Val = BorderValues.Single,
                                Size = 6,
                                Space = 1,
                                Color = "CBD5E1"
                            }
                        },
                        SpacingBetweenLines = new SpacingBetweenLines { After = "240" }
                    };
                    sepPara.ParagraphProperties = sepProps;
                }

                AppendTranscriptParagraphs(body, text);

                if (!string.IsNullOrWhiteSpace(sourceSha256))
                {
                    // The hash block is added even when no media name was given; its file line
                    // then shows an empty name.
                    AppendSourceHashBlock(body, sourceMediaFileName, sourceSha256);
                }

                mainPart.Document.Save();
            }
        }

        /// <summary>
        /// Adds an empty paragraph with a top border as a divider, then one small monospaced
        /// paragraph each for the file name and the hash. Both have no space after, so they read as
        /// a compact pair. FontSize "17" is in half-points, which is 8.5 pt.
        /// </summary>
        private static void AppendSourceHashBlock(Body body, string sourceFileName, string sha256)
        {
            Paragraph hashParagraph = body.AppendChild(new Paragraph());
            ParagraphProperties props = new ParagraphProperties
            {
                ParagraphBorders = new ParagraphBorders
                {
                    TopBorder = new TopBorder { Val = BorderValues.Single, Size = 6, Space = 1, Color = "CBD5E1" }
                },
                SpacingBetweenLines = new SpacingBetweenLines { Before = "240", After = "60" }
            };
            hashParagraph.ParagraphProperties = props;

            foreach (string line in new[] { "Kaynak dosya: " + (sourceFileName ?? string.Empty), "SHA-256: " + sha256 })
            {
                Paragraph p = body.AppendChild(new Paragraph());
                p.ParagraphProperties = new ParagraphProperties
                {
                    SpacingBetweenLines = new SpacingBetweenLines { After = "0" }
                };
                Run run = p.AppendChild(new Run());
                run.RunProperties = new RunProperties
                {
                    FontSize = new FontSize { Val = "17" },
                    Color = new Color { Val = "64748B" },
                    RunFonts = new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" }
                };
                // Preserve keeps a trailing space, as in "Kaynak dosya: " when the name is empty.
                run.AppendChild(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        /// <summary>
        /// Writes each input line as its own paragraph, with a leading label in bold and the rest
        /// as normal text. Two passes are needed. The first counts possible fallback labels across
        /// all lines, because the second accepts a fallback label only if its exact text appears at
        /// least twice.
        /// </summary>
        private static void AppendTranscriptParagraphs(Body body, string text)
        {
            string[] lines = (text ?? string.Empty).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // Primary labels are an optional bracket tag, a known speaker keyword and one word,
            // with an optional ":", "：" or "-". A bracket tag on its own also counts. The bracket
            // class allows only digits, colons, whitespace and "-".
            Regex labelRegex = new Regex(
                @"^(?:(\[[\d:\s-]+\]\s*)?(?:Şahıs|Sahis|Kişi|Kisi|Konuşmacı|Konusmaci|Speaker)\s*\w+\s*[:：-]?|\[[\d:\s-]+\]\s*[:：-]?)",
                RegexOptions.IgnoreCase);
            // Fallback labels are free-form names: a capitalized word plus up to three more words,
            // optional "(?)" and "[çoklu]" markers, then a colon that must be followed by
            // whitespace. Because lines are trimmed, a line that ends at the colon never counts.
            // Group 1 holds the name without the markers.
            Regex fallbackSpeakerLabelRegex = new Regex(
                @"^(?:\[[\d:\s-]+\]\s*)?(\p{Lu}[\p{L}\.]*(?:\s+\p{L}[\p{L}\.]*){0,3})(?:\s*\(\?\))?(?:\s*\[çoklu\])?\s*:(?=\s)");
            // Keys are compared ordinally, so "Doktor" and "DOKTOR" are counted separately.
            var speakerLabelFrequencies = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (string candidateLine in lines)
            {
                Match speakerMatch = fallbackSpeakerLabelRegex.Match(candidateLine?.Trim() ?? string.Empty);
                if (speakerMatch.Success)
                {
                    string key = speakerMatch.Groups[1].Value;
                    // Example: if "Doktor:" starts three lines and "Not:" starts one, Doktor gets
                    // a count of 3 and is bolded later, while Not gets 1 and stays plain text.
                    speakerLabelFrequencies[key] = speakerLabelFrequencies.TryGetValue(key, out int count)
                        ? count + 1
                        : 1;
                }
            }

            foreach (string rawLine in lines)
            {
                string line = rawLine?.Trim();
                // Blank lines become empty paragraphs, so the gaps in the text carry over into the
                // document.
                if (string.IsNullOrWhiteSpace(line))
                {
                    body.AppendChild(new Paragraph());
                    continue;
                }

                Paragraph p = body.AppendChild(new Paragraph());
                // Text is justified. Line "276" with the Auto rule means 276/240, or 1.15 line
                // spacing, and After "120" is 6 pt.
                ParagraphProperties props = new ParagraphProperties
                {
                    Justification = new Justification { Val = JustificationValues.Both },
                    SpacingBetweenLines = new SpacingBetweenLines
                    {
                        After = "120",
                        Line = "276",
                        LineRule = LineSpacingRuleValues.Auto
                    }
                };
                p.ParagraphProperties = props;

                // The keyword pattern always takes priority; the fallback is tried only when it
                // fails.
                Match match = labelRegex.Match(line);
                if (!match.Success)
                {
                    Match fallbackMatch = fallbackSpeakerLabelRegex.Match(line);
                    if (fallbackMatch.Success &&
                        speakerLabelFrequencies.TryGetValue(fallbackMatch.Groups[1].Value, out int frequency) &&
                        frequency >= 2)
                    {
                        match = fallbackMatch;
                    }
                }

                if (match.Success)
                {
                    string label = match.Value;
                    // The label keeps its matched text, including any trailing colon. The rest is
                    // left-trimmed because the label run adds its own single space.
                    string rest = line.Substring(match.Length).TrimStart();

                    // Etiket
                    Run labelRun = p.AppendChild(new Run());
                    labelRun.RunProperties = new RunProperties
                    {
                        Bold = new Bold(),
                        Color = new Color { Val = "312E81" }, // İndigo-900 tarz
                        FontSize = new FontSize { Val = "22" }, // 11pt
                        RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
                    };
                    // Preserve stops Word from discarding the space added after the label.
                    labelRun.AppendChild(new Text(label + " ") { Space = SpaceProcessingModeValues.Preserve });

                    // Konuşma metni
                    if (!string.IsNullOrEmpty(rest))
                    {
                        // When a line is only a label, rest is empty and the paragraph holds just
                        // the bold run.
                        Run textRun = p.AppendChild(new Run());
                        textRun.RunProperties = new RunProperties
                        {
                            Color = new Color { Val = "1E293B" },
                            FontSize = new FontSize { Val = "22" },
                            RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
                        };
                        textRun.AppendChild(new Text(rest));
                    }
                }
                else
                {
                    // Lines without a label use the same font, size and colour as speech text.
                    Run run = p.AppendChild(new Run());
                    run.RunProperties = new RunProperties
                    {
                        Color = new Color { Val = "1E293B" },
                        FontSize = new FontSize { Val = "22" },
                        RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
                    };
                    run.AppendChild(new Text(line));
                }
            }
        }

        /// <summary>Birden fazla medya dosyasının tek bir DOCX'te toplu dökümü.</summary>
        public void SaveCombinedDocx(string filePath, IList<KeyValuePair<string, string>> sections, string note = null)
        {
            // Each section's key becomes a numbered heading and its value goes through
            // AppendTranscriptParagraphs, followed by a separator. A null list gives a header
            // reporting 0 files and no sections.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (WordprocessingDocument wordDoc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                mainPart.Document = new Document();
                Body body = mainPart.Document.AppendChild(new Body());

                // The header is the title, the file count with the current local time, the
                // optional note, and then a separator.
                AppendCenteredRun(body, "TOPLU SES DÖKÜM RAPORU", "32", "4F46E5", bold: true, italic: false, after: "120");
                AppendCenteredRun(body,
                    $"Dosya Sayısı: {(sections?.Count ?? 0)}  |  Döküm Tarihi: {DateTime.Now:dd.MM.yyyy HH:mm}",
                    "19", "64748B", bold: false, italic: true, after: "120");
                if (!string.IsNullOrWhiteSpace(note))
                {
                    AppendCenteredRun(body, note, "18", "64748B", bold: false, italic: true, after: "240");
                }
                AppendSeparator(body);

                // index is incremented before use, so headings are numbered from 1.
                int index = 0;
                foreach (var section in sections ?? new List<KeyValuePair<string, string>>())
                {
                    index++;
                    Paragraph titlePara = body.AppendChild(new Paragraph());
                    // KeepNext keeps each heading on the same page as its first transcript
                    // paragraph. Only the first heading has no space before, since the header
                    // separator already leaves 12 pt.
                    titlePara.ParagraphProperties = new ParagraphProperties
                    {
                        KeepNext = new KeepNext(),
                        SpacingBetweenLines = new SpacingBetweenLines { Before = index == 1 ? "0" : "240", After = "160" }
                    };
                    Run titleRun = titlePara.AppendChild(new Run());
                    titleRun.RunProperties = new RunProperties
                    {
                        Bold = new Bold(),
                        FontSize = new FontSize { Val = "26" },
                        Color = new Color { Val = "4F46E5" },
                        RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
                    };
                    titleRun.AppendChild(new Text($"{index}. {section.Key}"));

                    AppendTranscriptParagraphs(body, section.Value);
                    AppendSeparator(body);
                }

                mainPart.Document.Save();
            }
        }

        /// <summary>
        /// Adds a centred paragraph with one run. fontSize is in half-points and after is in
        /// twentieths of a point, both given as strings.
        /// </summary>
        private static void AppendCenteredRun(Body body, string text, string fontSize, string color, bool bold, bool italic, string after)
        {
            Paragraph p = body.AppendChild(new Paragraph());
            p.ParagraphProperties = new ParagraphProperties
            {
                Justification = new Justification { Val = JustificationValues.Center },
                SpacingBetweenLines = new SpacingBetweenLines { After = after }
            };
            Run run = p.AppendChild(new Run());
            RunProperties props = new RunProperties
            {
                FontSize = new FontSize { Val = fontSize },
                Color = new Color { Val = color },
                RunFonts = new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" }
            };
            // The Bold and Italic elements are attached only when asked for; leaving them out
            // keeps the default weight and style.
            if (bold) props.Bold = new Bold();
            if (italic) props.Italic = new Italic();
            run.RunProperties = props;
            run.AppendChild(new Text(text));
        }

        /// <summary>
        /// Adds the same bottom-bordered empty paragraph as the single-file header; it is reused
        /// after the combined header and after each section.
        /// </summary>
        private static void AppendSeparator(Body body)
        {
            Paragraph sepPara = body.AppendChild(new Paragraph());
            ParagraphProperties sepProps = new ParagraphProperties
            {
                ParagraphBorders = new ParagraphBorders
                {
                    BottomBorder = new BottomBorder
                    {
                        Val = BorderValues.Single,
                        Size = 6,
                        Space = 1,
                        Color = "CBD5E1"
                    }
                },
                SpacingBetweenLines = new SpacingBetweenLines { After = "240" }
            };
            sepPara.ParagraphProperties = sepProps;
        }

        /// <summary>
        /// SRT is written with Encoding.UTF8, which writes a byte order mark, while the VTT writer
        /// below uses an encoding without one.
        /// </summary>
        public void SaveAsSrt(string filePath, string text)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);

            using var writer = new StreamWriter(filePath, false, Encoding.UTF8);
            writer.Write(BuildSrt(text));
        }

        public void SaveAsVtt(string filePath, string text)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);

            using var writer = new StreamWriter(filePath, false, new UTF8Encoding(false));
            writer.Write(BuildVtt(text));
        }

        /// <summary>
        /// Reuses BuildSrt and only swaps the millisecond comma for a dot in each time, then adds
        /// the "WEBVTT" header and a blank line. The numeric cue indexes stay as cue identifiers.
        /// </summary>
        public static string BuildVtt(string text)
        {
            string srt = BuildSrt(text);
            string vttBody = Regex.Replace(srt, @"(\d{2}:\d{2}:\d{2}),(\d{3})", "$1.$2");
            return "WEBVTT" + Environment.NewLine + Environment.NewLine + vttBody;
        }

        /// <summary>
        /// Groups lines into cues. A line whose bracket tag begins within its first 40 characters
        /// opens a cue, untagged lines join the latest cue, and untagged lines before any cue are
        /// kept in leading.
        /// </summary>
        public static string BuildSrt(string text)
        {
            text ??= string.Empty;
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var cues = new List<SrtCue>();
            var leading = new List<string>();

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Blank lines are skipped, so they never split or end a cue.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var ts = TimestampTagRegex.Match(line);
                // A tag starting more than 40 characters in is treated as text, not a cue start. A
                // start time that cannot be parsed also leaves the line as text.
                double? time = ts.Success && ts.Index <= 40
                    ? ParseTimestampSeconds(ts.Groups[1].Value)
                    : null;
                if (time.HasValue)
                {
                    var cue = new SrtCue { Start = time.Value };
                    if (ts.Groups[3].Success)
                        cue.End = ParseTimestampSeconds(ts.Groups[3].Value);

                    // Zaman damgasını çıkar; "Konuşmacı 1:" gibi etiketlerden kalan
                    // ":" / "-" kalıntılarını temizle.
                    string bodyText = (line.Substring(0, ts.Index) + " " + line.Substring(ts.Index + ts.Length)).Trim();
                    // The tag is cut out and its two sides joined by one space, then a trailing
                    // colon is removed. Example: "[00:05] Speaker 1: Merhaba" gives "Speaker 1:
                    // Merhaba", and "Speaker 1 [00:05]:" gives "Speaker 1".
                    bodyText = Regex.Replace(bodyText, @"\s*[:：]\s*$", string.Empty);
                    // Removes a colon or dash left at the front, as when the tag sat between a
                    // label and its punctuation.
                    bodyText = Regex.Replace(bodyText, @"^[:：-]\s*", string.Empty);
                    // Whitespace before a colon is removed, so "Speaker 1 : ok" becomes "Speaker
                    // 1: ok".
                    bodyText = Regex.Replace(bodyText, @"\s+([:：])", "$1");
                    cue.Text.Append(bodyText);
                    cues.Add(cue);
                }
                else if (cues.Count > 0)
                {
                    // Continuation lines go into the most recent cue, joined by "\n" unless that
                    // cue's text is still empty.
                    var cue = cues[^1];
                    if (cue.Text.Length > 0)
                        cue.Text.Append("\n");
                    cue.Text.Append(line);
                }
                else
                {
                    leading.Add(line);
                }
            }

            var sb = new StringBuilder();
            // If no line has a tag, each text line becomes its own 3-second cue in order. Two
            // lines give 00:00:00,000 to 00:00:03,000 and 00:00:03,000 to 00:00:06,000. No lines
            // at all gives an empty string.
            if (cues.Count == 0)
            {
                for (int i = 0; i < leading.Count; i++)
                    AppendCue(sb, i + 1, i * 3.0, (i + 1) * 3.0, leading[i]);
                return sb.ToString();
            }

            // When cues exist, text before the first tag is prepended to the first cue instead of
            // being dropped.
            if (leading.Count > 0)
            {
                var prefix = string.Join("\n", leading);
                cues[0].Text.Insert(0, cues[0].Text.Length > 0 ? prefix + "\n" : prefix);
            }

            for (int i = 0; i < cues.Count; i++)
            {
                var cue = cues[i];
                double end;
                // The end time is the tag's own end if it is later than the start, otherwise the
                // next cue's start if that is later, otherwise the start plus 3 seconds. Example:
                // two cues both at 5 s give the first an end of 8 s, because the next start is not
                // later.
                if (cue.End.HasValue && cue.End.Value > cue.Start)
                    end = cue.End.Value;
                else if (i + 1 < cues.Count && cues[i + 1].Start > cue.Start)
                    end = cues[i + 1].Start;
                else
                    end = cue.Start + 3.0;
                AppendCue(sb, i + 1, cue.Start, end, cue.Text.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collects one cue as lines are read: start in seconds, an optional end from a range tag,
        /// and text built line by line.
        /// </summary>
        private sealed class SrtCue
        {
            public double Start;
            public double? End;
            public StringBuilder Text = new StringBuilder();
        }

        /// <summary>
        /// Writes one SRT block: the index, the time line, the content with CRLF line breaks, then
        /// a blank line to end the block.
        /// </summary>
        private static void AppendCue(StringBuilder sb, int index, double startSeconds, double endSeconds, string content)
        {
            sb.Append(index).Append("\r\n");
            sb.Append(FormatSrtTime(startSeconds)).Append(" --> ").Append(FormatSrtTime(endSeconds)).Append("\r\n");
            sb.Append((content ?? string.Empty).Replace("\n", "\r\n")).Append("\r\n\r\n");
        }

        private static string FormatSrtTime(double seconds)
        {
            // Negative seconds are clamped to zero, and TotalHours lets hours go past 23. Every
            // time passed in is a whole number of seconds, from a parsed tag or a multiple of 3,
            // so milliseconds always print as 000.
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00},{ts.Milliseconds:000}";
        }

        public string SavePartialLongAudioTranscript(string sourceFilePath, string transcript)
        {
            // Without a source path, the base name falls back to "ses_kaydi". A local-time suffix
            // down to the second is added to the file name.
            string sourceName = string.IsNullOrWhiteSpace(sourceFilePath)
                ? "ses_kaydi"
                : Path.GetFileNameWithoutExtension(sourceFilePath);
            string fileName = $"{sourceName}_kismi_dokum_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

            try
            {
                // The preferred location is a fixed two-level folder under the user's Documents
                // folder, created if missing.
                string outputDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "Ses Döküm Pro",
                    "Kısmi Dökümler");
                Directory.CreateDirectory(outputDir);

                string outputPath = Path.Combine(outputDir, fileName);
                File.WriteAllText(outputPath, transcript ?? string.Empty, new UTF8Encoding(true));
                return outputPath;
            }
            catch
            {
                // Any failure in the first attempt, such as a denied directory creation or write,
                // falls back to the temp folder with the same file name. An exception from this
                // second write reaches the caller. The method returns whichever path was actually
                // written.
                string fallbackPath = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(fallbackPath, transcript ?? string.Empty, new UTF8Encoding(true));
                return fallbackPath;
            }
        }
    }
}

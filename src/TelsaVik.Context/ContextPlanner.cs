/*
 * Builds the extra context for one generation request. The context is a header made of
 * conversation instructions and profile fields, followed by reference excerpts from imported
 * documents, all kept under byte, rune and count limits. Build first sizes the fixed prompt part
 * and calls Rank to score document segments against the query. It then reserves room for the
 * strongest few segments, fills the header from the profile, and admits references in ranked order
 * while three running budgets shrink. Table segments are reduced cell by cell through Project, and
 * Reference wraps each excerpt under a bracketed source line.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TelsaVik.Core.Generation;

namespace TelsaVik.Context;

public static partial class ContextPlanner
{
    /// <summary>
    /// Held back from the input budget. The budget is clamped to at least this value, so the usable
    /// budget never goes below zero.
    /// </summary>
    private const int Margin = 256;

    /// <summary>
    /// Throws ContextBudgetException when the instructions exceed 500 runes, when the fixed part
    /// leaves no room, or when the instructions line alone breaks a header limit. The plan's
    /// payload is null when neither a header nor a reference fits.
    /// </summary>
    public static ContextPlan Build(
        ContextProfile profile,
        IEnumerable<ContextDocument> documents,
        string query,
        string conversationInstructions = "",
        string? sourceText = null,
        string? instruction = null,
        bool isReply = false,
        ContextLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // The defaults equal the clamp ceilings below, so caller limits can lower each cap but
        // never raise it, and negative values become zero.
        limits ??= new ContextLimits(1500, 4000, 8, 4096, 4096);
        var profileCap = Math.Clamp(limits.ProfileCharacters, 0, 1500);
        var referenceCap = Math.Clamp(limits.ReferenceCharacters, 0, 4000);
        var referenceCount = Math.Clamp(limits.References, 0, 8);
        var rawCap = Math.Clamp(limits.ContextBytes, 0, 4096);
        // For example, 4096 gives 3840, and 100 is first raised to 256 and so gives 0.
        var inputBudget = Math.Clamp(limits.InputTokenBudget, Margin, 8192) - Margin;
        conversationInstructions = Clean(conversationInstructions);
        if (ContextText.Runes(conversationInstructions) > 500)
        {
            throw new ContextBudgetException(ContextBudgetError.InstructionsTooLong);
        }

        sourceText = ContextText.Valid(sourceText ?? "").Trim();
        // In a reply with no explicit instruction, the instruction is empty and adds no cost.
        // Otherwise the query itself serves as the instruction.
        instruction = ContextText.Valid(instruction ?? (isReply ? "" : query)).Trim();
        var baseBytes = isReply
            ? 176 + Bytes(sourceText)
                + (instruction.Length > 0 ? 213 + Bytes(instruction) : 0)
            : 115 + Bytes(instruction);
        // room0 is what is left after the fixed part and a 39-byte header charge, and it bounds
        // the whole header.
        var room0 = inputBudget - baseBytes - 39;
        if (room0 < 0) throw new ContextBudgetException(ContextBudgetError.NoRoom);
        var conversation = conversationInstructions.Length == 0
            ? ""
            : "Instructions for this message: " + conversationInstructions;
        // The instructions line is checked alone against all three header limits before any
        // profile field is tried, and a failure stops planning.
        if (ContextText.Runes(conversation) > profileCap
            || EscapedBytes(conversation) > room0
            || Bytes(conversation) > rawCap)
        {
            throw new ContextBudgetException(ContextBudgetError.InstructionsDoNotFit);
        }

        // Ranking runs before the profile fields are placed, because reserve is sized from the top
        // results.
        var ranked = Rank(documents, query, out var notFound);
        var conversationBytes = conversation.Length > 0
            ? EscapedBytes(conversation) + 1
            : 0;
        // reserve keeps profile fields from crowding out references. It is up to 60% of the header
        // room left after the instructions, but no more than the top three candidates would cost
        // once projected to 1200 runes. For example, with room0 1000 and 200 conversation bytes,
        // it is the smaller of 480 and that cost.
        var reserve = Math.Min((int)Math.Floor(Math.Max(0, room0 - conversationBytes) * 0.6),
            ranked.Take(3)
                .Sum(c => 43 + EscapedBytes(Reference(c, Project(c, 1200), false))));
        var suppressed = new List<string>();
        var lines = new List<string>();
        var projected = new List<string>();
        if (conversation.Length > 0) projected.Add(conversation);
        // joined holds the header built so far, newline-separated, and every Fits check measures
        // all of it.
        var joined = conversation;
        foreach (var field in Fields(profile))
        {
            var text = Clean(field.Value);
            if (text.Length == 0) continue;
            var line = field.Label + ": " + text;
            var candidateText = joined + (joined.Length > 0 ? "\n" : "") + line;
            if (Fits(candidateText))
            {
                projected.Add(line);
                joined = candidateText;
                continue;
            }

            // Only SpaceCapable fields of at least 80 runes are cut. The cut falls at a word
            // boundary and ends with an ellipsis, and a prefix shorter than 80 runes is dropped.
            if (field.SpaceCapable && ContextText.Runes(text) >= 80)
            {
                var prefix = "";
                var current = "";
                foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var next = current + (current.Length > 0 ? " " : "") + word;
                    var candidate = joined + (joined.Length > 0 ? "\n" : "") + field.Label + ": " + next + "…";
                    if (!Fits(candidate)) break;
                    current = next;
                    // prefix changes only once the kept words reach 80 runes, so a loop that
                    // breaks earlier leaves it empty.
                    if (ContextText.Runes(current) >= 80) prefix = current;
                }
                if (prefix.Length > 0)
                {
                    line = field.Label + ": " + prefix + "…";
                    joined += (joined.Length > 0 ? "\n" : "") + line;
                    projected.Add(line);
                }
            }
            // Fields that were cut reach this line as well as fields that were dropped, so
            // suppressed lists both.
            suppressed.Add(field.Label);
        }

        var header = string.Join('\n', projected);
        // Reference budgets start from what the finished header used rather than from room0 -
        // reserve, so any reserve the profile fields left unused goes to references. With an empty
        // header, room is room0 + 39.
        var room = inputBudget - baseBytes
            - (header.Length > 0 ? 39 + EscapedBytes(header) : 0);
        var rawRoom = rawCap - Bytes(header);
        // runeRoom limits only references, since the header has its own profileCap.
        var runeRoom = referenceCap;
        var included = new List<string>();
        var evidence = new List<ContextEvidence>();
        foreach (var candidate in ranked)
        {
            if (referenceCount <= 0) break;
            var body = candidate.Segment.Text;
            var partial = false;
            var reference = Reference(candidate, body, false);
            // A table segment over 1200 runes, or any segment that would overflow a budget, is
            // reduced. Plain segments cannot be reduced and are skipped, so a smaller later
            // candidate can take the slot.
            if ((candidate.Segment.Cells.Count > 0 && ContextText.Runes(body) > 1200)
                || !FitsReference(reference))
            {
                if (candidate.Segment.Cells.Count == 0) continue;
                // The fit test uses the longer "(partial)" header, so the final reference built
                // with the real flag never costs more than what was tested.
                body = Project(candidate, 1200, text => FitsReference(Reference(candidate, text, true)));
                if (body.Length == 0) continue;
                partial = body != candidate.Segment.Text;
                reference = Reference(candidate, body, partial);
                if (!FitsReference(reference)) continue;
            }
            included.Add(reference);
            evidence.Add(new ContextEvidence(candidate.Attachment.Name, candidate.Segment.Locator,
                candidate.Attachment.ImportedAt, partial));
            // Each reference costs 43 bytes plus its escaped size, the same amount the PromptBytes
            // sum below charges.
            room -= (43 + EscapedBytes(reference));
            rawRoom -= Bytes(reference);
            runeRoom -= ContextText.Runes(reference);
            referenceCount--;
        }

        var payload = header.Length == 0 && included.Count == 0
            ? null
            : new GenerationContextPayload(header.Length > 0 ? header : null, included);
        // ranked.Count - included.Count counts ranked segments left out, including those past the
        // reference count.
        return new ContextPlan(
            payload,
            evidence,
            ranked.Count - included.Count,
            suppressed,
            notFound)
        {
            PromptBytes = baseBytes
                + (header.Length > 0 ? 39 + EscapedBytes(header) : 0)
                + included.Sum(r => 43 + EscapedBytes(r))
        };

        // Fits and FitsReference are local functions that capture the budgets, so FitsReference
        // sees room, rawRoom and runeRoom as the loop decrements them.
        bool Fits(string text) =>
            ContextText.Runes(text) <= profileCap
            && Bytes(text) <= rawCap
            && EscapedBytes(text) <= room0 - reserve;

        bool FitsReference(string text) =>
            43 + EscapedBytes(text) <= room
            && Bytes(text) <= rawRoom
            && ContextText.Runes(text) <= runeRoom;
    }

    /// <summary>
    /// Byte count after XML-style escaping: '&lt;' and '&gt;' become four-byte entities (3 extra),
    /// '&amp;' becomes five bytes (4 extra) and quotes six (5 extra). For example "a&lt;b" is 3 raw
    /// bytes and 6 escaped. Every prompt-budget check uses this escaped size; raw and rune limits
    /// are checked separately.
    /// </summary>
    public static int EscapedBytes(string value) => Bytes(value) + value.Sum(c => c switch
    {
        '<' or '>' => 3,
        '&' => 4,
        '"' or '\'' => 5,
        _ => 0
    });

    private static int Bytes(string value) => Encoding.UTF8.GetByteCount(ContextText.Valid(value));

    /// <summary>
    /// Returns candidates scoring at least half the top score, deduplicated by text, plus rows
    /// linked to them by key. notFound lists query SKUs and the product term when no segment
    /// contains them.
    /// </summary>
    private static List<Candidate> Rank(
        IEnumerable<ContextDocument> documents,
        string query,
        out IReadOnlyList<string> notFound)
    {
        var normalized = ContextText.Normalize(query);
        // Only a single leading greeting is removed, so its words never become search terms.
        normalized = Greetings().Replace(normalized, "", 1);
        normalized = ContextText.Compact(normalized);
        var words = Words(normalized)
            .Where(t => !StopWords.Contains(t))
            .ToArray();
        // Single-rune words are dropped unless they are all digits, so "5" stays and "x" does not.
        var terms = words
            .Where(t => ContextText.Runes(t) > 1 || t.All(char.IsDigit))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var skus = Skus(normalized);
        var productTerm = ProductName().Match(normalized) is { Success: true } product
            ? Words(product.Groups[1].Value).FirstOrDefault(t => !StopWords.Contains(t))
            : null;
        // Each segment is normalized and tokenized once here, and Indexed keeps the results for
        // the scoring passes.
        var entries = documents.SelectMany(d => d.Segments.Select(s =>
            new Indexed(d.Attachment, s, ContextText.Normalize(s.Text),
                Words(ContextText.Normalize(s.Text)).ToHashSet(StringComparer.Ordinal),
                Skus(ContextText.Normalize(s.Text))))).ToArray();

        var missing = new List<string>();
        foreach (var sku in skus)
        {
            if (!entries.Any(e => e.Skus.Contains(sku))) missing.Add(sku);
        }

        if (productTerm is not null && !entries.Any(e => e.Words.Any(w => Matches(productTerm, w))))
        {
            missing.Add(productTerm);
        }

        notFound = missing;
        var termFrequency = terms.ToDictionary(t => t, t => entries.Count(e =>
            e.Words.Any(w => Matches(t, w))), StringComparer.Ordinal);
        // Pairs are built after stop words are removed, so a pair can join two words that a stop
        // word separated in the query.
        var queryPhrases = words.Zip(words.Skip(1))
            .Select(pair => pair.First + " " + pair.Second)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var pairFrequencies = queryPhrases.ToDictionary(p => p, p => entries.Count(e => Phrase(e.Text, p)),
            StringComparer.Ordinal);
        // Terms that appear in any segment name keep scoring even when they are common.
        var matchedTerms = terms.Where(t => entries.Any(e => e.Segment.Name is { } name && MatchesAny(t, name)))
            .ToHashSet(StringComparer.Ordinal);
        var candidates = new List<Candidate>();
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            // SKUs and the product term are hard filters. When the query has any SKU, a segment
            // must contain at least one of them.
            if (skus.Count > 0 && !entry.Skus.Overlaps(skus)) continue;
            if (productTerm is not null && !entry.Words.Any(w => Matches(productTerm, w))) continue;
            var score = 0;
            foreach (var term in terms)
            {
                // In six or more segments, a term found in more than half of them scores nothing
                // unless it matches a segment name. For example, with 10 segments a term found in
                // 6 is ignored.
                if (entries.Length < 6 || termFrequency[term] <= entries.Length / 2 || matchedTerms.Contains(term))
                {
                    // An exact word adds up to 12, and stem overlap adds up to 8. For example,
                    // "телефона" against the word "телефоны" shares the stem "телефон" and adds 7.
                    if (entry.Words.Contains(term)) score += Math.Min(12, ContextText.Runes(term));
                    else
                    {
                        var shared = entry.Words.Select(w => SharedStem(term, w)).DefaultIfEmpty().Max();
                        score += Math.Min(8, shared);
                    }
                }
            }

            // Each SKU hit adds 40 and the whole query as a bounded phrase adds 30. Any uncommon
            // adjacent pair adds another 30, counted once.
            score += 40 * skus.Count(entry.Skus.Contains);
            if (ContextText.Runes(normalized) >= 3 && Phrase(entry.Text, normalized)) score += 30;
            if (queryPhrases.Any(p => Phrase(entry.Text, p) && (entries.Length < 6 || pairFrequencies[p] <= entries.Length / 2)))
            {
                score += 30;
            }

            if (score == 0) continue;
            if (entry.Segment.Name is { } segmentName)
            {
                var identifiers = Words(ContextText.Normalize(segmentName))
                    .Where(w => ContextText.Runes(w) >= 2 && !StopWords.Contains(w))
                    .Count(w => !terms.Any(t => Matches(t, w)) && !skus.Contains(SkuNormalize(w)));
                // A name whose identifying words all come from the query gains 10. Each
                // unexplained word costs 2, down to at most -10, and the score is later floored at
                // 1.
                score += identifiers == 0 ? 10 : -2 * Math.Min(5, identifiers);
            }
            candidates.Add(new Candidate(entry.Attachment, entry.Segment, Math.Max(1, score), index, terms));
        }

        // Ties go to newer imports, then to earlier input position.
        var sorted = candidates.OrderByDescending(c => c.Score).ThenByDescending(c => c.Attachment.ImportedAt)
            .ThenBy(c => c.Order).ToArray();
        // Integer halving, so a top score of 25 gives a threshold of 12.
        var threshold = sorted.Length == 0 ? 1 : Math.Max(1, sorted[0].Score / 2);
        var included = new List<Candidate>();
        var covered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in sorted.Where(c => c.Score >= threshold))
        {
            // Duplicate text is kept once, but the key lookup below still runs for the duplicate.
            if (covered.Add(candidate.Segment.Text)) included.Add(candidate);
            var key = candidate.Segment.Key;
            if (key is { Length: > 0 })
            {
                var normalizedKey = ContextText.Normalize(key);
                // Rows from other tables of the same attachment with the same normalized key join
                // with the parent's score and order, whatever their own score was.
                foreach (var related in entries.Where(e =>
                    e.Attachment.Id == candidate.Attachment.Id
                    && e.Segment.Table != candidate.Segment.Table
                    && e.Segment.Key is not null
                    && ContextText.Normalize(e.Segment.Key) == normalizedKey))
                {
                    if (covered.Add(related.Segment.Text))
                    {
                        included.Add(new Candidate(related.Attachment, related.Segment, candidate.Score, candidate.Order, terms));
                    }
                }
            }
        }
        return included;
    }

    /// <summary>
    /// Picks a subset of cells whose DocumentImporter.Render output stays within cap runes and
    /// passes fits. It returns "" when not all key cells fit, or when only the key fits while other
    /// cells exist.
    /// </summary>
    private static string Project(Candidate candidate, int cap, Func<string, bool>? fits = null)
    {
        if (candidate.Segment.Cells.Count == 0) return candidate.Segment.Text;
        var cells = candidate.Segment.Cells;
        var key = cells.Where(c => c.Value == candidate.Segment.Key || c.Value == candidate.Segment.Name).ToArray();
        if (key.Length == 0) key = [cells[0]];
        var selected = new List<ContextCell>();
        // Priority runs from key cells, to cells whose header or value matches a term, to cells
        // whose normalized header contains a price word, to all remaining cells. DistinctBy keeps
        // each column at its first, highest-priority place.
        foreach (var cell in key.Concat(cells.Where(c => candidate.Terms.Any(t =>
            MatchesAny(t, c.Header + " " + c.Value)))).Concat(cells.Where(c => DocumentImporter.PriceWords.Any(p =>
            ContextText.Normalize(c.Header).Contains(p, StringComparison.Ordinal)))).Concat(cells).DistinctBy(c => c.Column))
        {
            var text = DocumentImporter.Render([..selected, cell]);
            // Greedy: a cell that would overflow is skipped, but later, smaller cells are still
            // tried.
            if (ContextText.Runes(text) <= cap && (fits is null || fits(text))) selected.Add(cell);
        }
        return !key.All(selected.Contains) || (selected.Count <= key.Length && cells.Count > key.Length)
            ? ""
            : DocumentImporter.Render(selected);
    }

    private static bool MatchesAny(string term, string text) =>
        Words(ContextText.Normalize(text)).Any(w => Matches(term, w));

    /// <summary>
    /// Produces "[scope · locator · imported yyyy-MM-dd]", a newline, then the body.
    /// </summary>
    private static string Reference(Candidate candidate, string body, bool partial)
    {
        var scope = ContextText.Compact(new string(candidate.Attachment.Name.Select(c => char.IsControl(c) ? ' ' : c).ToArray()))
            .Replace('[', '(').Replace(']', ')');
        // A name over 80 runes keeps its first 60 and last 19 runes around an ellipsis, 80 runes
        // in total, so both ends stay visible.
        if (ContextText.Runes(scope) > 80)
        {
            scope = ContextText.Take(scope, 60) + "…" + string.Concat(scope.EnumerateRunes().TakeLast(19).Select(r => r.ToString()));
        }
        var locator = candidate.Segment.Locator.Replace('[', '(').Replace(']', ')');
        return "[" + scope + " · " + locator + (partial ? " (partial)" : "") + " · imported "
            + candidate.Attachment.ImportedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "]\n" + body;
    }

    /// <summary>
    /// Turns CRLF and CR into LF and tabs into spaces, removes Unicode format characters except the
    /// zero-width joiner, trims line ends, collapses three or more newlines into one blank line,
    /// and trims. For example, "a\r\n\r\n\r\n\r\nb" becomes "a\n\nb".
    /// </summary>
    private static string Clean(string value)
    {
        value = ContextText.Valid(value).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace('\t', ' ');
        var removed = new string(value.EnumerateRunes()
            .Where(r => Rune.GetUnicodeCategory(r) != UnicodeCategory.Format || r.Value == 0x200D)
            .SelectMany(r => r.ToString()).ToArray());
        // If the regex passes its one-second timeout, it throws RegexMatchTimeoutException.
        return Regex.Replace(string.Join('\n', removed.Split('\n').Select(line => line.TrimEnd())), @"\n{3,}", "\n\n",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Trim();
    }

    /// <summary>
    /// Order sets priority, because earlier fields claim header space first. A null profile yields
    /// nothing.
    /// </summary>
    private static IEnumerable<(string Label, string? Value, bool SpaceCapable)> Fields(ContextProfile? profile)
    {
        if (profile is null) yield break;
        yield return ("Instructions", profile.Instructions, true);
        yield return ("Style", profile.CommunicationStyle, false);
        yield return ("Name", profile.PersonName, false);
        yield return ("Occupation", profile.Occupation, false);
        yield return ("Company", profile.Company, false);
        yield return ("Industry", profile.Industry, false);
        yield return ("Policies", profile.Policies, true);
        yield return ("Products", profile.Products, true);
        yield return ("Services", profile.Services, true);
        yield return ("Description", profile.Description, true);
    }

    private static readonly string[] KazakhSuffixes =
        "лары лері дары дері тары тері лар лер дар дер тар тер ның нің дың дің тың тің дан ден тан тен нан нен мен бен пен ға ге қа ке на не ны ні ды ді ты ті да де та те сы сі ым ім ың ің ын ін ы і а е".Split(' ');
    /// <summary>
    /// Suffixes contains every KazakhSuffixes entry, so Stems can strip one suffix from either list
    /// and then one more Kazakh suffix.
    /// </summary>
    private static readonly string[] Suffixes =
        "ами ями ого его ому ему ыми ими иях иям ием иеи ах ях ам ям ов ев еи ои ии ыи ая яя ое ее ые ие ую юю ых их ым им ом ем ою ею ия ья ье а я о е ы и у ю ь".Split(' ').Concat(KazakhSuffixes).ToArray();
    /// <summary>
    /// Entries are passed through ContextText.Normalize so they equal normalized query words.
    /// </summary>
    private static readonly HashSet<string> StopWords = "the and for what with hello please this that price cost about is of how much an как что это для здравствуйте пожалуйста цена стоимость есть можно нужно сәлем үшін қандай бағасы қанша бар в с у к о а и я на по за из от до не ли же бы во со ко об вы мы он она они вас нас мне все это эти этот ма ме ба бе па пе да де та те мен бен пен және ғой ше in on to at do does you your we my me it are have has any there"
        .Split(' ').Select(ContextText.Normalize).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// SharedStem looks keys up only on the query-term side, so a mapping works from query to
    /// segment word and not the other way.
    /// </summary>
    private static readonly Dictionary<string, string> Translations = new(StringComparer.Ordinal)
    {
        ["аифон"] = "iphone", ["аипад"] = "ipad", ["макбук"] = "macbook", ["аирподс"] = "airpods", ["эирподс"] = "airpods",
        ["самсунг"] = "samsung", ["галакси"] = "galaxy", ["ксиаоми"] = "xiaomi", ["сяоми"] = "xiaomi", ["редми"] = "redmi", ["хуавеи"] = "huawei",
        ["про"] = "pro", ["макс"] = "max", ["плюс"] = "plus", ["мини"] = "mini", ["ультра"] = "ultra", ["лаит"] = "lite"
    };

    /// <summary>
    /// Tokens are maximal runs of letters and decimal digits, so hyphens, dots and spaces split
    /// them.
    /// </summary>
    private static string[] Words(string text) => WordPattern().Matches(text).Select(m => m.Value).ToArray();

    /// <summary>
    /// Ordinal search that accepts a hit only where it borders non-alphanumerics or the ends of the
    /// text, retrying one character later after a rejected hit. "pro" is found in "iphone pro max"
    /// but not in "protect".
    /// </summary>
    private static bool Phrase(string text, string phrase)
    {
        var index = 0;
        while ((index = text.IndexOf(phrase, index, StringComparison.Ordinal)) >= 0)
        {
            if ((index == 0 || !char.IsLetterOrDigit(text[index - 1]))
                && (index + phrase.Length == text.Length || !char.IsLetterOrDigit(text[index + phrase.Length])))
            {
                return true;
            }

            index++;
        }
        return false;
    }

    private static bool Matches(string a, string b) => a == b || SharedStem(a, b) > 0;

    /// <summary>
    /// Returns the rune length of the longest shared stem, or the translated word's length capped
    /// at 8, so "аифон" against "iphone" gives 6. Words under 4 chars, or with any char outside
    /// U+0400–U+052F, get 0 unless translated, so other words match only exactly.
    /// </summary>
    private static int SharedStem(string a, string b)
    {
        if (Translations.TryGetValue(a, out var translated) && translated == b) return Math.Min(8, ContextText.Runes(b));
        if (a.Length < 4 || b.Length < 4
            || !a.All(c => c is >= '\u0400' and <= '\u052F') || !b.All(c => c is >= '\u0400' and <= '\u052F'))
        {
            return 0;
        }

        var stemsA = Stems(a);
        var stemsB = Stems(b);
        return stemsA.Intersect(stemsB, StringComparer.Ordinal).Select(ContextText.Runes).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// The word itself is always a stem, and every strip must leave at least 3 chars.
    /// </summary>
    private static HashSet<string> Stems(string word)
    {
        var result = new HashSet<string>(StringComparer.Ordinal) { word };
        foreach (var suffix in Suffixes)
        {
            if (word.EndsWith(suffix, StringComparison.Ordinal) && word.Length - suffix.Length >= 3)
            {
                result.Add(word[..^suffix.Length]);
            }
        }

        foreach (var stem in result.ToArray())
        {
            foreach (var suffix in KazakhSuffixes)
            {
                if (stem.EndsWith(suffix, StringComparison.Ordinal) && stem.Length - suffix.Length >= 3)
                {
                    result.Add(stem[..^suffix.Length]);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// "sm-a515" matches SkuPattern as "sma515", and the word "a515" qualifies on its own, so both
    /// enter the set. Values outside 3–32 chars, or lacking a letter or a digit, are dropped.
    /// </summary>
    private static HashSet<string> Skus(string text)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in SkuPattern().Matches(text))
        {
            var value = SkuNormalize(match.Value);
            if (value.Length is >= 3 and <= 32 && value.Any(char.IsLetter) && value.Any(char.IsDigit)) result.Add(value);
        }
        foreach (var word in Words(text))
        {
            if (word.Length is >= 3 and <= 32 && word.Any(char.IsLetter) && word.Any(char.IsDigit)) result.Add(SkuNormalize(word));
        }
        return result;
    }

    /// <summary>
    /// Drops non-alphanumerics and replaces each char of the first string with the Latin char at
    /// the same position, so "ам-12" and "am-12" both become "am12".
    /// </summary>
    private static string SkuNormalize(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(c =>
        {
            var index = "авекмнорстухі".IndexOf(c, StringComparison.Ordinal);
            return index < 0 ? c : "abekmhopctyxi"[index];
        }).ToArray());

    private sealed record Indexed(ContextAttachment Attachment, ContextSegment Segment, string Text,
        HashSet<string> Words, HashSet<string> Skus);

    /// <summary>
    /// Order is the segment's index among all segments and serves as the final tie-break. Terms
    /// travels along for Project.
    /// </summary>
    private sealed record Candidate(ContextAttachment Attachment, ContextSegment Segment, int Score, int Order,
        string[] Terms);

    [GeneratedRegex(@"[\p{L}\p{Nd}]+", RegexOptions.CultureInvariant)]
    private static partial Regex WordPattern();
    /// <summary>
    /// The first branch matches tokens joined by - _ . or /. The second matches one to three
    /// letters, a space and up to eight digits, such as "ab 1234".
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{Nd}]+(?:[-_./][\p{L}\p{Nd}]+)+|\b[\p{L}]{1,3} [\p{Nd}]{1,8}\b", RegexOptions.CultureInvariant)]
    private static partial Regex SkuPattern();
    /// <summary>
    /// Anchored at the start. The lookahead keeps "hi" from matching inside "high", and trailing
    /// spaces and punctuation are consumed with the greeting.
    /// </summary>
    [GeneratedRegex(@"^(здравствуйте|здравствуи|добрыи день|добрыи вечер|доброе утро|привет|сәлеметсіз бе|сәлеметсіз|сәлем|қаиырлы күн|қаиырлы кеш|hello|hi|hey|good morning|good afternoon|good evening)(?![\p{L}\p{Nd}])[\s,.!:;—-]*",
        RegexOptions.CultureInvariant)]
    private static partial Regex Greetings();
    /// <summary>
    /// The group takes the text after the keyword up to the next . ! ? or newline. Keywords match
    /// as written, with no case folding.
    /// </summary>
    [GeneratedRegex(@"(?:product|товар|продукт|өнім)\s+([^.!?\n]+)", RegexOptions.CultureInvariant)]
    private static partial Regex ProductName();
}

using System;
using System.IO;
using System.Text;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Line-oriented editor for Hermes <c>config.yaml</c>.
///
/// Hermes' config.yaml is essentially never YAML-canonical: it is a hand-maintained mix of block
/// sequences, flow sequences, comments with inline prices, quoted strings, and both multi-occurrence
/// keys as well as single keys. A serializer-based merge (load → mutate the
/// <c>YamlMappingNode</c> → re-emit) necessarily rewrites the whole document in canonical YamlDotNet
/// form and destroys all of that.
///
/// Instead we operate on the source *lines* and touch only the lines belonging to the keys we manage:
/// the written key's span is replaced by freshly emitted YAML (for sequence unions, from the same
/// serializer diff.merge_hooks.yaml already mutated in memory); every untouched line, comment and blank
/// line is emitted back byte-verbatim. An idempotent second pass therefore leaves the file identical.
///
/// Scope is the YAML surface Hermes actually uses: block mappings (nested, via indentation), block
/// sequences, flow values, comments, blanks. Anchors / aliases / multi-document streams / folded block
/// scalars nested inside a managed span are carried only as opaque lines; the managed keys
/// (<c>hooks</c>, <c>ui</c>, <c>plugins</c>, exact top-level scalar keys) never straddle them.
/// </summary>
internal sealed class HermesConfigYamlEditor
{
    /// <summary>
    /// Source lines without terminators; every edit works on this list and ToText rejoins it, so
    /// untouched entries round-trip byte-verbatim.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _lines;
    private readonly string _terminator;
    private readonly bool _trailingNewline;

    private HermesConfigYamlEditor(System.Collections.Generic.List<string> lines, string terminator, bool trailingNewline)
    {
        _lines = lines;
        _terminator = terminator;
        _trailingNewline = trailingNewline;
    }

    /// <summary>
    /// Loads the existing config (if any) or starts from an empty document.
    /// </summary>
    public static HermesConfigYamlEditor Load(string path)
    {
        if (File.Exists(path))
        {
            var raw = File.ReadAllText(path);
            if (!string.IsNullOrEmpty(raw))
            {
                var terminator = LineEndings.Detect(raw);
                var lines = LineEndings.SplitLines(raw);
                // Records the final newline so ToText can reproduce a file with or without it.
                var trailingNewline = raw.EndsWith('\n');
                return new HermesConfigYamlEditor(lines, terminator, trailingNewline);
            }
        }

        // Missing or empty files start with no lines and the platform newline, so the first save
        // ends with a newline.
        return new HermesConfigYamlEditor(new System.Collections.Generic.List<string>(), System.Environment.NewLine, trailingNewline: true);
    }

    /// <summary>
    /// Sets/replaces the *leaf* scalar at a full key <paramref name="path"/> (ancestors must already be mappings,
    /// new ones are created at deeper indentation). The value is emitted by YamlDotNet, so scalars are quoted
    /// exactly as the serializer would (e.g. <c>"false"</c> stays a string, versions stay unquoted).
    /// </summary>
    public void SetScalar(System.Collections.Generic.IReadOnlyList<string> path, YamlScalarNode value)
    {
        var emitted = EmitScalar(value);
        var nav = Navigate(path, create: true);
        // The leaf goes at the parent's child indent, not at any indent the old value had; the
        // whole old span, including block children, is replaced by this one line.
        var leafLine = new string(' ', nav.LeafIndent) + path[^1] + ": " + emitted;

        if (nav.LeafFound)
        {
            ReplaceSpan(nav.LeafLine, nav.LeafSpanEnd, new[] { leafLine });
        }
        else
        {
            _lines.Insert(nav.InsertIndex, leafLine);
        }
    }

    /// <summary>
    /// Replaces the block-sequence value of a full key <paramref name="path"/> with the string union of the
    /// existing items and <paramref name="items"/>, written as a plain block sequence (items quoted exactly as
    /// <c>YamlDotNet</c> quotes them). Existing order is preserved and new items follow.
    ///
    /// Both the union and the removal below act on the span of a *block* sequence; the union also
    /// reads the items of a flow sequence written on the key line.
    /// </summary>
    public void SetSequenceUnion(System.Collections.Generic.IReadOnlyList<string> path, System.Collections.Generic.IReadOnlyList<string> items)
    {
        var nav = Navigate(path, create: true);
        var leafIndent = nav.LeafIndent;
        // Existing items keep the indent of the first item found, so sequences written at the
        // key's own indent ("key:\n- a") keep that layout.
        var itemIndent = leafIndent + 2; // default when the leaf carries no items yet

        var union = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (nav.LeafFound)
        {
            var header = _lines[nav.LeafLine].TrimStart();
            var inline = header.Substring(IndexOfKeyColon(header) + 1).Trim();
            if (inline.StartsWith('['))
            {
                foreach (var flowValue in ParseScalarItems(inline))
                {
                    if (flowValue.Length > 0 && seen.Add(flowValue))
                    {
                        union.Add(flowValue);
                    }
                }
            }

            var detected = false;
            for (var i = nav.LeafLine + 1; i < nav.LeafSpanEnd; i++)
            {
                if (IsBlank(_lines[i]) || IsComment(_lines[i]))
                {
                    continue;
                }

                var trimmed = _lines[i].TrimStart();
                if (trimmed == "-" || trimmed.StartsWith("- ", System.StringComparison.Ordinal))
                {
                    if (!detected)
                    {
                        itemIndent = IndentOf(_lines[i]);
                        detected = true;
                    }

                    // A bare "-" gives an empty value, which is skipped, so null items are dropped
                    // from the rewritten sequence.
                    var raw = trimmed.Length > 1 ? trimmed.Substring(1).Trim() : string.Empty;
                    // The item is read as YAML, so quotes and escapes are resolved and an inline
                    // comment like "a # note" is not part of the value; other items keep the raw
                    // text with a matching outer pair of quotes removed.
                    var value = ParseItem(raw);
                    if (value.Length > 0 && seen.Add(value))
                    {
                        union.Add(value);
                    }
                }
            }
        }

        foreach (var item in items)
        {
            // Ordinal set: existing items keep their order and duplicates among them collapse.
            // Example: existing [a, b, a] plus [b, c] gives [a, b, c].
            if (seen.Add(item))
            {
                union.Add(item);
            }
        }

        var keyIndent = new string(' ', leafIndent);
        var entryIndent = new string(' ', itemIndent);

        var newLines = new System.Collections.Generic.List<string>
        {
            keyIndent + path[^1] + ":",
        };
        foreach (var item in union)
        {
            newLines.Add(entryIndent + "- " + EmitScalar(new YamlScalarNode(item)));
        }

        if (nav.LeafFound)
        {
            // Comments inside the old span are not carried into the new lines, and a flow value on
            // the key line ("key: [x]") is rewritten as a block list of its items followed by the
            // new ones.
            ReplaceSpan(nav.LeafLine, nav.LeafSpanEnd, newLines);
        }
        else
        {
            _lines.InsertRange(nav.InsertIndex, newLines);
        }
    }

    /// <summary>
    /// Removes from the block sequence at <paramref name="path"/> the string items matching
    /// <paramref name="items"/> exactly (string comparison, not flow identity), leaving other
    /// items, the empty-sequence rendering and other keys untouched. An empty result removes the key.
    /// Flow-style sequences are left alone; only block sequences are recognised, which is the form the
    /// union above always writes, so removal and re-add are symmetric over the same surface. Returns
    /// whether anything was removed.
    /// </summary>
    public bool RemoveSequenceItems(System.Collections.Generic.IReadOnlyList<string> path, System.Collections.Generic.IReadOnlyList<string> items)
    {
        var nav = Navigate(path, create: false);
        if (!nav.LeafFound)
        {
            return false;
        }

        // Matching is ordinal on the unquoted text, so 'x' and "x" both match x.
        var remove = new System.Collections.Generic.HashSet<string>(items, System.StringComparer.Ordinal);
        var leafIndent = nav.LeafIndent;
        var itemIndent = leafIndent + 2;

        var kept = new System.Collections.Generic.List<string>();
        var matched = false;
        var detected = false;

        for (var i = nav.LeafLine + 1; i < nav.LeafSpanEnd; i++)
        {
            if (IsBlank(_lines[i]) || IsComment(_lines[i]))
            {
                continue;
            }

            var trimmed = _lines[i].TrimStart();
            if (trimmed == "-" || trimmed.StartsWith("- ", System.StringComparison.Ordinal))
            {
                if (!detected)
                {
                    itemIndent = IndentOf(_lines[i]);
                    detected = true;
                }

                var raw = trimmed.Length > 1 ? trimmed.Substring(1).Trim() : string.Empty;
                var value = ParseItem(raw);
                if (value.Length == 0)
                {
                    continue;
                }

                if (remove.Contains(value))
                {
                    matched = true;
                }
                else
                {
                    kept.Add(value);
                }
            }
        }

        // Nothing is rewritten when no item matched, so a call with no effect leaves the file
        // byte-identical.
        if (!matched)
        {
            return false;
        }

        if (kept.Count == 0)
        {
            // Removing the last item removes the whole key rather than leaving "key:" bare. The
            // parent is not pruned; RemoveKeyPruningEmptyAncestors does that.
            _lines.RemoveRange(nav.LeafLine, nav.LeafSpanEnd - nav.LeafLine);
            return true;
        }

        var keyIndent = new string(' ', leafIndent);
        var entryIndent = new string(' ', itemIndent);
        var newLines = new System.Collections.Generic.List<string> { keyIndent + path[^1] + ":" };
        foreach (var item in kept)
        {
            newLines.Add(entryIndent + "- " + EmitScalar(new YamlScalarNode(item)));
        }

        ReplaceSpan(nav.LeafLine, nav.LeafSpanEnd, newLines);
        return true;
    }

    /// <summary>
    /// Sets/replaces the leaf to a *mapping* node, where <paramref name="valueYaml"/> is the serializer's
    /// rendering of that mapping (produced at the document root, so mapping keys are top-level strings).
    /// Its interior serializer indentation (2 spaces per level) is remapped onto the target indentation;
    /// everything inside the mapping is replaced wholesale. Used for Hermes <c>platforms</c>,
    /// where the payload is a small literal-backed mapping and any nuance is re-emitted canonically.
    /// </summary>
    public void UpsertMappingBlock(System.Collections.Generic.IReadOnlyList<string> path, string valueYaml)
    {
        var nav = Navigate(path, create: true);
        var keyIndent = new string(' ', nav.LeafIndent);
        var childIndent = new string(' ', nav.LeafIndent + 2);

        var newLines = new System.Collections.Generic.List<string> { keyIndent + path[^1] + ":" };
        // Serializer output is assumed to use 2-space indentation from column 0; each line is just
        // prefixed with the child indent, so nested levels keep relative depth.
        foreach (var serialized in NormalizeSerialized(valueYaml))
        {
            // Blank lines stay empty instead of getting trailing spaces.
            newLines.Add(serialized.Length == 0 ? string.Empty : childIndent + serialized);
        }

        if (nav.LeafFound)
        {
            ReplaceSpan(nav.LeafLine, nav.LeafSpanEnd, newLines);
        }
        else
        {
            _lines.InsertRange(nav.InsertIndex, newLines);
        }
    }

    /// <summary>
    /// True when a key exists at the full key <paramref name="path"/>.
    /// </summary>
    public bool ContainsKey(System.Collections.Generic.IReadOnlyList<string> path) => Navigate(path, create: false).LeafFound;

    /// <summary>
    /// Removes the value (its whole subtree) at a full key <paramref name="path"/>, leaving the rest of
    /// the document untouched. Returns whether anything was removed.
    /// </summary>
    public bool RemoveKey(System.Collections.Generic.IReadOnlyList<string> path)
    {
        var nav = Navigate(path, create: false);
        if (!nav.LeafFound)
        {
            return false;
        }

        _lines.RemoveRange(nav.LeafLine, nav.LeafSpanEnd - nav.LeafLine);
        return true;
    }

    /// <summary>
    /// Removes the value at <paramref name="path"/> and then collapses any ancestor mapping that the
    /// removal leaves empty (a bare <c>key:</c> with nothing beneath it), walking up the chain until an
    /// ancestor still has content or no ancestor remains. <c>ui.comic_renderer</c> is not the only bare
    /// container in config.yaml: <c>plugins:</c>, <c>uplink:</c> and <c>unified_web:</c> are bare in the
    /// wild too. Pruning an ancestor the pre-install snapshot recorded as mapping-absent is then the
    /// correct restore: it makes the removal fully revert the install, because <c>yaml.safe_dump({})</c>
    /// writes nothing regardless of whether the ancestor was present-but-empty or absent. <c>plugins</c>
    /// is therefore carried in the managed install surface (it used to be read-only).
    /// </summary>
    public bool RemoveKeyPruningEmptyAncestors(System.Collections.Generic.IReadOnlyList<string> path)
    {
        if (!RemoveKey(path))
        {
            return false;
        }

        // Goes from the nearest ancestor upward and stops at the first one that still has content,
        // so one removal can collapse a whole chain of bare headers but never a sibling with
        // values. Example: removing [a, b, c] where a.b has nothing else removes a.b, then a if it
        // is empty too.
        for (var depth = path.Count - 1; depth >= 1; depth--)
        {
            var ancestor = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(path, depth));
            if (!IsEmptyBlockHeader(ancestor))
            {
                break;
            }

            RemoveKey(ancestor);
        }

        return true;
    }

    /// <summary>
    /// True when the key at <paramref name="path"/> is a block mapping header with nothing beneath it
    /// (the <c>ui.comic_renderer:</c> state the <c>plugins.enabled</c> removal leaves behind). Blank
    /// lines do not count as content; a comment line inside the header's scope, or any value directly
    /// on the header line, means the mapping still carries content and must be preserved.
    /// </summary>
    private bool IsEmptyBlockHeader(System.Collections.Generic.IReadOnlyList<string> path)
    {
        var nav = Navigate(path, create: false);
        if (!nav.LeafFound)
        {
            return false;
        }

        var header = _lines[nav.LeafLine].TrimEnd();
        // A header with an inline value ("key: {}" or "key: x") does not end with ':', so it is
        // never pruned.
        if (!header.EndsWith(':'))
        {
            return false;
        }

        for (var i = nav.LeafLine + 1; i < nav.LeafSpanEnd; i++)
        {
            // Comment lines inside the span count as content and keep the header.
            if (!IsBlank(_lines[i]))
            {
                return false;
            }
        }

        return true;
    }

    public string ToText()
    {
        if (_lines.Count == 0)
        {
            return string.Empty;
        }

        var joined = LineEndings.Join(_lines, _terminator);
        // Lines are rejoined with the detected terminator, so mixed line endings in the source are
        // normalised to that single one.
        return _trailingNewline ? joined + _terminator : joined;
    }

    /// <summary>
    /// Writes the document to <paramref name="path"/> via an atomic write-then-rename.
    /// </summary>
    public void Save(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temp file sits next to the target so the rename stays on one volume and replaces the
        // target in one step; readers see the old or the new file, never a partial one.
        var tempPath = path + ".tmp";
        // No BOM, so the file's first key is not prefixed by a byte-order mark.
        File.WriteAllText(tempPath, ToText(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        try
        {
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
                // best effort cleanup; surface the original failure
            }

            // A bare throw rethrows the move failure with its original stack trace; a cleanup
            // failure is swallowed so it cannot hide the move failure.
            throw;
        }
    }

    /// <summary>
    /// Renders any YAML node via YamlDotNet as a single-document stream.
    /// </summary>
    public static string SerializeNode(YamlNode node)
    {
        var stream = new YamlStream(new YamlDocument(node));
        using var writer = new StringWriter();
        // Anchors are turned off so repeated node instances are written out in full rather than as
        // aliases, which this editor carries only as opaque lines.
        stream.Save(writer, assignAnchors: false);
        return writer.ToString();
    }

    // ------------------------------------------------------------------
    // Navigation
    // ------------------------------------------------------------------

    private readonly record struct NavResult(bool LeafFound, int LeafLine, int LeafSpanEnd, int LeafIndent, int InsertIndex);

    /// <summary>
    /// Walks the path one key per level, narrowing the search range to the found key's child span.
    /// With create, missing intermediate keys are inserted as bare "key:" headers at the end of the
    /// current range, so Navigate can mutate _lines even when the leaf is absent.
    /// </summary>
    private NavResult Navigate(System.Collections.Generic.IReadOnlyList<string> path, bool create)
    {
        var rangeStart = 0;
        var rangeEnd = _lines.Count;
        var parentIndent = 0;
        var parentLine = -1;

        for (var depth = 0; depth < path.Count; depth++)
        {
            var isLeaf = depth == path.Count - 1;
            var keyLine = FindKeyAtIndent(rangeStart, rangeEnd, parentIndent, path[depth]);

            if (keyLine >= 0)
            {
                if (isLeaf)
                {
                    // Existing leaf: span = its own rendering lines (key line plus any block child scope).
                    return new NavResult
                    {
                        LeafFound = true,
                        LeafLine = keyLine,
                        LeafSpanEnd = ComputeSpanEnd(keyLine),
                        LeafIndent = parentIndent,
                        InsertIndex = -1,
                    };
                }

                parentLine = keyLine;
                rangeStart = keyLine + 1;
                rangeEnd = ComputeSpanEnd(keyLine);
                // Children are matched only at exactly this indent, so a deeper grandchild or a
                // sequence item never matches a key at the parent level.
                parentIndent = ChildIndent(rangeStart, rangeEnd, parentIndent);
                continue;
            }

            if (!create)
            {
                // With create off, an absent leaf or an absent intermediate key both report
                // LeafFound false; LeafIndent and InsertIndex then describe the deepest level
                // reached.
                return new NavResult { LeafFound = false, LeafLine = -1, LeafSpanEnd = -1, LeafIndent = parentIndent, InsertIndex = rangeEnd };
            }

            // Missing segment: create it. A sibling-less inline value on the parent (e.g. `key: {}` or
            // `key: scalar`) is converted to an empty block mapping first, so the new mapping serializes cleanly.
            MaybeStripInlineParent(parentLine, rangeStart, rangeEnd);

            var insertAt = rangeEnd;
            if (isLeaf)
            {
                return new NavResult { LeafFound = false, LeafLine = -1, LeafSpanEnd = -1, LeafIndent = parentIndent, InsertIndex = insertAt };
            }

            // A new intermediate header starts an empty range (rangeStart == rangeEnd), so the
            // next segment is found missing and appended directly below it at parentIndent + 2.
            _lines.Insert(insertAt, new string(' ', parentIndent) + path[depth] + ":");
            parentLine = insertAt;
            rangeStart = insertAt + 1;
            rangeEnd = insertAt + 1;
            parentIndent += 2;
        }

        // The loop always returns on the leaf segment, so this is reached only for an empty path.
        throw new InvalidOperationException("Path navigation reached an unreachable state.");
    }

    private int FindKeyAtIndent(int start, int end, int indent, string key)
    {
        for (var i = start; i < end; i++)
        {
            var line = _lines[i];
            if (IsBlank(line) || IsComment(line) || IndentOf(line) != indent)
            {
                continue;
            }

            if (KeyOf(line) == key)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the exclusive end of a key's block: every following line indented deeper than the
    /// key or a sequence item at the key's indent, skipping blanks. Trailing blanks are left outside
    /// the span, so replacing or removing a
    /// key keeps the blank separator before the next key.
    /// </summary>
    private int ComputeSpanEnd(int keyLine)
    {
        var keyIndent = IndentOf(_lines[keyLine]);
        var spanEnd = keyLine;
        for (var i = keyLine + 1; i < _lines.Count; i++)
        {
            if (IsBlank(_lines[i]))
            {
                continue;
            }

            // Comments count as content here, so a comment indented deeper than the key stays in
            // the span and is dropped when the span is replaced; a comment at or below the key's
            // indent ends it.
            var lineIndent = IndentOf(_lines[i]);
            var lineText = _lines[i].TrimStart();
            var isItem = lineText == "-" || lineText.StartsWith("- ", System.StringComparison.Ordinal);
            if (lineIndent < keyIndent || (lineIndent == keyIndent && !isItem))
            {
                break;
            }

            spanEnd = i;
        }

        return spanEnd + 1;
    }

    /// <summary>
    /// Indentation used for the children of a block-mapping parent, derived from the first direct child.
    /// Comment lines are skipped to find a real child. YAML forbids block sequences at the same indent as
    /// their owning key, so a commented-out child (<c># - footer</c> under a 2-space-indented parent in
    /// Hermes <c>config.yaml</c>) seen during a later setup run must not set the inserted child at or below
    /// the parent. With no real children, fall back to parent+2 so an inserted child still nests deeper.
    /// </summary>
    private int ChildIndent(int start, int end, int parentIndent)
    {
        int? firstComment = null;
        for (var i = start; i < end; i++)
        {
            if (IsBlank(_lines[i]))
            {
                continue;
            }

            var indent = IndentOf(_lines[i]);
            if (indent <= parentIndent)
            {
                continue;
            }

            if (IsComment(_lines[i]))
            {
                // A comment is only a fallback. Any real child line after it still wins, so "# -
                // footer" at a shallower indent never decides where real keys go.
                firstComment ??= indent;
                continue;
            }

            return indent;
        }

        return firstComment ?? parentIndent + 2;
    }

    /// <summary>
    /// When a needed mapping path doesn't exist below an existing parent whose header line still carries an
    /// inline scalar or inline flow value (<c>key: {}</c> / <c>key: some-scalar</c>), strip that inline remainder
    /// so the subsequently created child serializes as a block mapping rather than colliding with an inline rest.
    /// </summary>
    private void MaybeStripInlineParent(int parentLine, int regionStart, int regionEnd)
    {
        // Acts only when the parent has no block children (empty region); a parent that already
        // has children keeps its header line unchanged.
        if (parentLine < 0 || regionStart < regionEnd)
        {
            return;
        }

        var original = _lines[parentLine];
        var indent = IndentOf(original);
        var trimmed = original.Substring(indent);
        var colon = IndexOfKeyColon(trimmed);
        if (colon < 0)
        {
            return;
        }

        var valuePart = trimmed.Substring(colon + 1).Trim();
        // An empty value or a trailing comment leaves the header as is, so "key:  # note" keeps
        // its comment.
        if (valuePart.Length == 0 || valuePart.StartsWith('#'))
        {
            return;
        }

        _lines[parentLine] = new string(' ', indent) + trimmed.Substring(0, colon) + ":";
    }

    private void ReplaceSpan(int start, int end, System.Collections.Generic.IReadOnlyList<string> newLines)
    {
        _lines.RemoveRange(start, end - start);
        _lines.InsertRange(start, newLines);
    }

    // ------------------------------------------------------------------
    // Line classification
    // ------------------------------------------------------------------

    private static int IndentOf(string line)
    {
        var count = 0;
        while (count < line.Length && line[count] == ' ')
        {
            count++;
        }

        return count;
    }

    private static bool IsBlank(string line) => line.Trim().Length == 0;

    private static bool IsComment(string line) => line.TrimStart().StartsWith('#');

    /// <summary>
    /// Returns the mapping key of a block-mapping line (handles colon inside a quote by checking that the
    /// colon is followed by a space/end), or null for sequence items / non-key lines.
    /// </summary>
    private static string? KeyOf(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed == "-" || trimmed.StartsWith("- ", System.StringComparison.Ordinal))
        {
            return null;
        }

        var colon = IndexOfKeyColon(trimmed);
        return colon >= 0 ? trimmed.Substring(0, colon).Trim() : null;
    }

    /// <summary>
    /// Finds the `:` that terminates a mapping key (inside the trimmed remainder). A colon is a key
    /// terminator when it is the last character or is followed by a space. Returns -1 when the line is
    /// not a mapping key (no key colon found).
    /// </summary>
    private static int IndexOfKeyColon(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != ':')
            {
                continue;
            }

            // A colon counts only before a space or at line end, so URLs and "a:b" values do not
            // split. A quoted key holding ": " still splits at that colon.
            if (i + 1 == text.Length || text[i + 1] == ' ')
            {
                return i;
            }
        }

        return -1;
    }

    private static string Unquote(string s)
    {
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
        {
            return s[1..^1];
        }

        return s;
    }

    private static string ParseItem(string raw)
    {
        var parsed = ParseScalarItems("- " + raw);
        return parsed.Count == 1 ? parsed[0] : Unquote(raw);
    }

    private static System.Collections.Generic.List<string> ParseScalarItems(string text)
    {
        var values = new System.Collections.Generic.List<string>();
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(text));
            if (stream.Documents.Count > 0 && stream.Documents[0].RootNode is YamlSequenceNode sequence)
            {
                foreach (var child in sequence.Children)
                {
                    if (child is YamlScalarNode scalar)
                    {
                        values.Add(scalar.Value ?? string.Empty);
                    }
                }
            }
        }
        catch (YamlDotNet.Core.YamlException)
        {
            values.Clear();
        }

        return values;
    }

    // ------------------------------------------------------------------
    // Serializer helpers
    // ------------------------------------------------------------------

    private static string EmitScalar(YamlScalarNode node)
    {
        // The scalar is wrapped as the value of a one-key mapping so YamlDotNet applies its usual
        // quoting rules for mapping values, then the text after "v:" is taken.
        var cloned = new YamlScalarNode(node.Value) { Style = node.Style };
        var mapping = new YamlMappingNode { { new YamlScalarNode("v"), cloned } };
        var document = new YamlDocument(mapping);
        using var writer = new StringWriter();
        new YamlStream(document).Save(writer, assignAnchors: false);
        foreach (var line in LineEndings.SplitLines(writer.ToString()))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("v:", System.StringComparison.Ordinal))
            {
                return trimmed.Substring(2).Trim();
            }
        }

        // Fallback if no "v:" line is found, for example with a multi-line style. The raw value is
        // then written unquoted.
        return node.Value ?? string.Empty;
    }

    private static System.Collections.Generic.List<string> NormalizeSerialized(string yaml)
    {
        var lines = LineEndings.SplitLines(yaml);
        var start = 0;
        // Strips document markers ("---", "...") and blank edges so only the mapping body is
        // spliced in.
        while (start < lines.Count && (lines[start].Trim() == string.Empty || lines[start].Trim() == "---"))
        {
            start++;
        }

        var end = lines.Count;
        while (end > start && (lines[end - 1].Trim() == string.Empty || lines[end - 1].Trim() == "..."))
        {
            end--;
        }

        return lines.GetRange(start, end - start);
    }
}

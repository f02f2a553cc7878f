/*
 * Rebuilds a well-formed token stream for one side of the comparison from the change blocks,
 * adding the change attributes and the closing tags needed along the way. CreateInlineDiff appends
 * the lazily produced output of EmitTags to the document. EmitTags walks the blocks, with an extra
 * empty block appended by AppendSentinel, and takes each block's tokens for the chosen side. When
 * that side has none, it puts a placeholder into the block's own list. Local variables track the
 * open style span, the open paragraph and the current table, row and cell, so that closing tags
 * are emitted before a new structure opens. Paragraph tokens and self-closing tokens are rewritten
 * in place.
 */
using System;
using System.Collections.Generic;

namespace CompareFlatDocuments.Lib
{
    /// <summary>
    /// Turns the change blocks for one side back into tokens. It closes style spans, paragraphs,
    /// footnotes and table cells, rows and tables, so the output stays well formed.
    /// </summary>
    public static class Emitter
    {

        /// <summary>
        /// Tokens are appended after whatever the document already holds. The ref parameter is
        /// never reassigned here.
        /// </summary>
        public static void CreateInlineDiff(List<ChangeBlock> changeBlocks, ref FlatDocument document, bool current)
        {
            // EmitTags is an iterator, so the blocks are read and changed only while AddRange
            // enumerates it here.
            document.Tokens.AddRange(EmitTags(changeBlocks, current));
        }

        static IEnumerable<Token> EmitTags(List<ChangeBlock> changeBlocks, bool current)
        {
            // The token whose style span is open, or null when no span is open.
            Token lastStyle = null;
            // Zero means no table is open. The row and cell ids below use zero in the same way,
            // and lastCellId is also reset to zero after a self-closed "_" cell.
            int lastTableId = 0;
            int lastRowId = 0;
            int lastCellId = 0;
            // The last table token that was emitted. It is non-null whenever lastTableId is
            // non-zero, because both are set together and cleared together.
            Token lastParagraphInTable = null;
            // Stays true until a style span is actually opened with the change attribute; a
            // self-closing placeholder does not clear it.
            bool markChange = false;
            // The open paragraph outside tables, or null when none is open or the last paragraph
            // was self-closing.
            string lastParagraphName = null;
            // The sentinel is empty, so ConsumeToken(null) adds a null token. That null closes
            // whatever style and paragraph are still open.
            foreach (var block in AppendSentinel(changeBlocks, new ChangeBlock(null)))
            {
                // A change, or a return to equal text after a change, forces the next style span
                // to reopen with its change attribute.
                if (block.Type != DiffType.Equal || (block.Previous != null && block.Previous.Type != block.Type))
                {
                    markChange = true;
                }
                
                // This is the block's own list, not a copy, so the placeholders added below stay
                // in the block.
                List<Token> operations = block.Operations(current);
                if (block.Empty)
                {
                    block.ConsumeToken(null);
                }
                else if (operations.Count == 0)
                {
                    // This side has no tokens, so the first token of the other side decides which
                    // placeholder stands in for it.
                    var token = (current ? block.Deletions : block.Insertions)[0];
                    if (token.IsParagraph)
                    {
                        // When the next block starts with an unchanged paragraph, the missing
                        // paragraph becomes an empty element with the change attribute. Otherwise
                        // a "¶" text token in the "text" style marks the spot.
                        if (block.Next != null && block.Next.Unmodified != null && block.Next.Unmodified.Count > 0 && block.Next.Unmodified[0].IsParagraph)
                        {
                            // The placeholder gets the type of the side that really holds the
                            // token: Deleted when emitting the current side, Inserted when
                            // emitting the previous one.
                            operations.Add(new Token() { Text = $"<{token.TagName}{block.ChangeAttribute(current)}/>", 
                                            Type = current ? DiffType.Deleted : DiffType.Inserted });
                        }
                        else
                        {
                            operations.Add(new Token() { Text = "¶", Style = "text", 
                                            Type = current ? DiffType.Deleted : DiffType.Inserted });
                        }
                    }
                    else
                    {
                        // A placeholder with no Text keeps only the style, so it later takes the
                        // self-closing branch at the style-span code.
                        operations.Add(new Token() { Style = token.Style, Type = current ? DiffType.Deleted : DiffType.Inserted});
                    }
                }

                foreach (var token in operations)
                {
                    // Only the sentinel's token is null. It closes everything still open, in the
                    // order span, table paragraph, cell, row, table, footnote_text, paragraph.
                    if (token == null)
                    {
                        if (lastStyle != null)
                        {
                            // Only the element name, the first word of the style, goes into a
                            // closing tag.
                            yield return new Token($"</{lastStyle.Style.Split(' ')[0]}>", false, false);
                        }
                        // A document that ends inside a table closes its paragraph, cell, row and
                        // table.
                        if (lastTableId != 0)
                        {
                            // An empty table paragraph was written self-closing, so only a
                            // non-empty one needs a closing tag.
                            if (!lastParagraphInTable.IsEmpty)
                            {
                                yield return new Token($"</{lastParagraphInTable.TagName}>", true, false);
                            }
                            // A cell opened by an empty "_" token was self-closed, so it needs no
                            // closing tag.
                            if (!lastParagraphInTable.IsEmpty || lastParagraphInTable.TagName != "_")
                            {
                                yield return new Token("</cell>", false, false);
                            }
                            yield return new Token("</row>", false, false);
                            yield return new Token("</table>", false, false);
                        }
                        if (lastParagraphName != null)
                        {
                            if (lastParagraphName == "poznamka_pod_carou")
                            {
                                yield return new Token("</footnote_text>", false, false);
                            }
                            yield return new Token($"</{lastParagraphName}>", false, false);
                        }
                            // Nothing follows the sentinel's null token, so the loop ends here.
                            break;
                    }
                    // A token with no text is a placeholder. It is written as a self-closing style
                    // tag and leaves no style span open.
                    if (token.Text == null || !token.IsTag)
                    {
                        // Consecutive text in the same style stays inside one span unless a change
                        // boundary intervenes.
                        if (lastStyle != null && token.Style == lastStyle.Style && !markChange)
                        {
                            yield return token;
                        }
                        else
                        {
                            if (lastStyle != null)
                            {
                                yield return new Token($"</{lastStyle.Style.Split(' ')[0]}{(lastStyle.IsAmbiguousPlainTag ? Token.AmbiguousPlainTagAttribute : "")}>", false, false);
                            }
                            if (token.Text != null)
                            {
                                // The two flags are whether a table cell is open and whether the
                                // open paragraph is a footnote.
                                yield return new Token($"<{token.Style}{block.ChangeAttribute(current)}{(token.IsAmbiguousPlainTag ? Token.AmbiguousPlainTagAttribute : "")}>",
                                    lastCellId != 0, lastParagraphName == "poznamka_pod_carou");
                            }
                            else
                            {
                                yield return new Token($"<{token.Style}{block.ChangeAttribute(current)}/>", false, false);
                                // No span stays open after a self-closing tag. The loop continues
                                // before markChange is cleared, so the next text opens a new span
                                // that carries the change attribute.
                                lastStyle = null;
                                continue;
                            }
                            yield return token;
                            lastStyle = token;
                            // markChange is cleared only once a span has opened with the change
                            // attribute.
                            markChange = false;
                        }
                    }
                    else if (token.IsInTable)
                    {
                        // The table, row and cell ids locate the token; a change in any of them
                        // drives the closing and opening tags below.
                        var tableId = token.TableId;
                        var rowId = token.RowId;
                        var cellId = token.CellId;

                        // Before moving on inside a table, the previous cell paragraph is closed.
                        // The cell is also closed if the cell id changes. A cell marked by an
                        // empty "_" tag was self-closed and needs no closing.
                        if (lastCellId != 0 
                            && (!lastParagraphInTable.IsEmpty || lastParagraphInTable.TagName != "_")
                            )
                        {
                            if (lastStyle != null)
                            {
                                yield return new Token($"</{lastStyle.Style.Split(' ')[0]}>", false, false);
                            }
                            if (!lastParagraphInTable.IsEmpty)
                            {
                                yield return new Token($"</{lastParagraphInTable.TagName}>", true, false);
                            }
                            lastStyle = null;
                            // Example: after a paragraph in cell 1, a token in cell 2 of the same
                            // row closes the span, the paragraph and cell 1 here.
                            if (cellId != lastCellId)
                            {
                                yield return new Token("</cell>", false, false);
                            }
                        }
                        if (lastRowId != 0 && (rowId != lastRowId || tableId != lastTableId))
                        {
                            // When the cell id is the same but the row changes, for example cell 1
                            // of row 1 followed by cell 1 of row 2, the cell was not closed above,
                            // so it is closed here before the row.
                            if (cellId == lastCellId)
                            {
                                yield return new Token("</cell>", false, false);
                            }
                            yield return new Token("</row>", false, false);
                            lastCellId = 0;
                            lastStyle = null;
                        }
                        // Entering a table from body text first closes any open style span and
                        // paragraph; entering it straight from another table closes that table.
                        if (tableId != lastTableId)
                        {
                            // Coming from body text, the open span and paragraph close before the
                            // table starts.
                            if (lastTableId == 0)
                            {
                                if (lastStyle != null)
                                {
                                    yield return new Token($"</{lastStyle.Style.Split(' ')[0]}>", false, false);
                                }
                                if (lastParagraphName != null)
                                {
                                    yield return new Token($"</{lastParagraphName}>", false, false);
                                }
                                lastStyle = null;
                                lastParagraphName = null;
                            }
                            else
                            {
                                yield return new Token("</table>", false, false);
                            }

                            yield return new Token($"<table n=\"{tableId}\">", false, false);
                        }
                        // A new table always opens a new row, even when the row id repeats.
                        if (rowId != lastRowId || tableId != lastTableId)
                        {
                            yield return new Token($"<row n=\"{rowId}\">", false, false);
                        }
                        // An empty "_" token stands for the whole cell, written as one
                        // self-closing element. lastCellId is reset so that nothing closes it
                        // later.
                        if (token.IsEmpty && token.TagName == "_")
                        {
                            // lastCellId is reset to zero so that neither the next cell change nor
                            // the end of the table closes this cell again.
                            yield return new Token($"<cell n=\"{cellId}\"{block.ChangeAttribute(current)}/>", false, false);
                            lastCellId = 0;

                        }
                        else if (token.IsEmpty)
                        {
                            // Several paragraphs in one cell share a single cell element, which is
                            // opened only when the table, row or cell changes.
                            if (cellId != lastCellId || rowId != lastRowId || tableId != lastTableId)
                            {
                                yield return new Token($"<cell n=\"{cellId}\">", false, false);
                            }
                            // An empty table paragraph is self-closing, so it leaves nothing to
                            // close later.
                            yield return new Token($"<{token.TagName}{block.ChangeAttribute(current)}/>", true, false);
                            lastCellId = cellId;

                        }
                        else
                        {
                            if (cellId != lastCellId || rowId != lastRowId || tableId != lastTableId)
                            {
                                yield return new Token($"<cell n=\"{cellId}\">", false, false);
                            }

                            yield return new Token($"<{token.TagName}{block.ChangeAttribute(current)}>", true, false);
                            lastCellId = cellId;
                        }
                        lastTableId = tableId;
                        lastRowId = rowId;
                        // The next table token and the sentinel read this token's IsEmpty and
                        // TagName to decide what to close.
                        lastParagraphInTable = token;
                    }
                    else
                    {
                        // A paragraph outside a table ends any open table, closing its paragraph,
                        // cell, row and table in order.
                        if (token.IsParagraph && lastTableId != 0)
                        {
                            // Leaving a table closes the span and paragraph only when the cell is
                            // still open, and always closes the row and table.
                            if (!lastParagraphInTable.IsEmpty || lastParagraphInTable.TagName != "_")
                            {
                                if (lastStyle != null)
                                {
                                    yield return new Token($"</{lastStyle.Style.Split(' ')[0]}>", false, false);
                                }
                                if (!lastParagraphInTable.IsEmpty)
                                {
                                    yield return new Token($"</{lastParagraphInTable.TagName}>", true, false);
                                }
                                lastStyle = null;
                                yield return new Token("</cell>", false, false);
                            }
                            yield return new Token("</row>", false, false);
                            yield return new Token("</table>", false, false);
                            lastTableId = 0;
                            lastRowId = 0;
                            lastCellId = 0;
                            lastParagraphInTable = null;
                        }
                        // Outside tables every tag ends the open span. Only a new paragraph also
                        // ends the previous paragraph, so inline tags stay inside the paragraph
                        // that holds them.
                        if (lastTableId == 0)
                        {
                            if (lastStyle != null)
                            {
                                yield return new Token($"</{lastStyle.Style.Split(' ')[0]}>", false, false);
                            }
                            if (token.IsParagraph && lastParagraphName != null)
                            {
                                // A footnote paragraph wraps its content in footnote_text, which
                                // must close before the paragraph does.
                                if (lastParagraphName == "poznamka_pod_carou") {
                                    yield return new Token("</footnote_text>", false, false);
                                }
                                yield return new Token($"</{lastParagraphName}>", false, false);
                            }
                        }
                        if (token.IsParagraph)
                        {
                            // Paragraphs in changed blocks are rewritten to carry the change
                            // attribute, and they stay self-closing when empty.
                            if (block.Type != DiffType.Equal)
                            {
                                token.Text = $"<{token.TagName}{block.ChangeAttribute(current)}{(token.IsEmpty ? "/" : "")}>";
                            }
                            else if (token.TagName == "Poznamka_pod_carou")
                            {
                                // Only the lowercase name matches the footnote checks that open
                                // and close footnote_text.
                                token.TagName = "poznamka_pod_carou";
                                token.ResetCachedString();
                            }
                            // An empty paragraph is self-closing, so afterwards no paragraph is
                            // left open.
                            lastParagraphName = token.IsEmpty ? null : token.TagName;
                        }
                        else if (token.IsEmpty && token.Type == (current ? DiffType.Inserted : DiffType.Deleted))
                        {
                            // A deleted or inserted self-closing element carries the change number,
                            // as its placeholder on the other side does.
                            token.Text = $"<{token.OutputTagName}{token.Attributes}{block.ChangeAttribute(current)}/>";
                        }

                        yield return token;
                        // After any tag the next text token opens a new span, even when its style
                        // is the same as before.
                        lastStyle = null;
                        if (token.IsParagraph && token.TagName == "poznamka_pod_carou")
                        {
                            // footnote_text is opened right after the footnote paragraph tag. It
                            // is closed before that paragraph is closed, either by the next
                            // paragraph or by the sentinel.
                            yield return new Token("<footnote_text>", false, false);
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Yields every block and then the sentinel, which is null unless one is passed in.
        /// </summary>
        static IEnumerable<ChangeBlock> AppendSentinel(IEnumerable<ChangeBlock> iterable, ChangeBlock sentinel = null)
        {
            foreach (var item in iterable)
            {
                yield return item;
            }
            // The sentinel is yielded even for an empty block list, so EmitTags always gets at
            // least one block.
            yield return sentinel;
        }


    }
}

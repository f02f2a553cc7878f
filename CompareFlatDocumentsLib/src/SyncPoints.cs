/*
 * Inserts numbered marker tokens, styled "identifikator", into the token lists of change blocks so
 * that matching places line up across compared outputs. Add walks the blocks in order with a
 * single running counter that is reset on each call. Unmodified blocks get a marker after each
 * paragraph tag and each sentence-ending token outside tables. Blocks with both deletions and
 * insertions get one shared number on both sides when each side has exactly one sentence end. The
 * lists are changed in place, and SyncPointsOptions can switch off each kind of marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompareFlatDocuments.Lib
{
    public class SyncPoints
    {
        private SyncPointsOptions _options;
        /// <summary>
        /// The last number issued; it grows by one per marker in unmodified blocks and by one per
        /// marker pair in modified blocks.
        /// </summary>
        private int _point = 0;

        public SyncPoints(SyncPointsOptions options = null)
        {
            if (options == null)
            {
                // Without options, all three kinds of marker are enabled.
                options = new SyncPointsOptions();
            }
            _options = options;
        }

        public void Add(List<ChangeBlock> changeBlocks)
        {
            _point = 0;
            foreach (var changeBlock in changeBlocks)
            {
                // Blocks that have only deletions or only insertions get no markers.
                if (changeBlock.Unmodified.Count != 0)
                {
                    HandleUnmodifiedBlock(changeBlock);
                }
                else if (changeBlock.Deletions.Count != 0 && changeBlock.Insertions.Count != 0)
                {
                    HandleModifiedBlock(changeBlock);
                }
            }
        }

        private void HandleUnmodifiedBlock(ChangeBlock block)
        {
            // Řeší to, aby se mi v crossdiffu objevoval markup stále na stejném místě
            var insertIndexes = new List<Tuple<int, int>>();
            var unmodified = block.Unmodified;
            for (var i = 0; i < unmodified.Count; i++)
            {
                var item = unmodified[i];
                if (item.IsInTable)
                    continue;
                if (item.IsParagraph)
                {
                    if (_options.BeforeUnmodifiedParagraphs)
                    {
                        _point++;
                        // Each pair holds the marker number and the index of the token the marker
                        // follows; numbers are assigned in document order.
                        insertIndexes.Add(new Tuple<int, int>(_point, i));
                    }
                }
                else if (item.Text.TrimEnd().EndsWith(".") && _options.BetweenUnmodifiedSentences)
                {
                    _point++;
                    insertIndexes.Add(new Tuple<int, int>(_point, i));
                }
            }

            if (insertIndexes.Count != 0)
            {
                // Example: with _point at 2, a paragraph at 0 and "end." at 3 give (3,0) and
                // (4,3); after reversal, "4" is inserted at 4 and then "3" at 1, leaving both
                // indexes valid.
                InsertSyncPoints(insertIndexes, unmodified);
            }
        }

        private void HandleModifiedBlock(ChangeBlock block)
        {
            // Index 0 is read without a check; Add only calls this when both lists are non-empty.
            if (block.Deletions[0].IsParagraph && block.Insertions[0].IsParagraph) // odstavce mají kotvy sami 
                return;
            if (!_options.BetweenModifiedSentences) return;

            var deletionIndexes = MarkTokensWithFinalPunctuation(block.Deletions);
            if (deletionIndexes.Count == 0) 
                return;

            var insertionIndexes = MarkTokensWithFinalPunctuation(block.Insertions);
            // A number is spent only when each side has exactly one sentence end, so the same
            // number marks both; otherwise nothing is inserted and the counter is unchanged.
            if (deletionIndexes.Count == 1 && insertionIndexes.Count == 1)
            {
                _point++;
                InsertSyncPoints(deletionIndexes, block.Deletions, true, _point);
                InsertSyncPoints(insertionIndexes, block.Insertions, true, _point);
            }
        }

        private static List<Tuple<int, int>> MarkTokensWithFinalPunctuation(List<Token> modifications)
        {
            var indexes = new List<Tuple<int, int>>();
            for (var i = 0; i < modifications.Count; i++)
            {
                var token = modifications[i];
                // Also accepts a period followed by the “ quotation mark.
                if (token.Text.TrimEnd().EndsWith(".") || token.Text.TrimEnd().EndsWith(".“"))
                {
                    // Item1 stays 0 because HandleModifiedBlock always passes an explicit point,
                    // which takes precedence.
                    indexes.Add(new Tuple<int, int>(0, i));
                }
            }

            return indexes;
        }

        private static void InsertSyncPoints(List<Tuple<int, int>> pointIndexes, List<Token> tokens, bool alreadyReversed = false, int? point = null)
        {
            if (!alreadyReversed)
            {
                // A reversed copy is used so that insertion runs from the highest index down while
                // the caller's list keeps its order.
                pointIndexes = new List<Tuple<int, int>>(pointIndexes);
                pointIndexes.Reverse();
            }

            foreach (var t in pointIndexes)
            {
                // Inserting at Item2 + 1 places the marker right after the matched token; the Text
                // setter parses the number as a text token before Style is assigned.
                tokens.Insert(t.Item2 + 1, new Token
                {
                    Text = point != null ? $"{point}" : $"{t.Item1}",
                    Style = "identifikator"
                });
            }
        }
    }

    public class SyncPointsOptions
    {
        public bool BeforeUnmodifiedParagraphs = true;
        public bool BetweenUnmodifiedSentences = true;
        public bool BetweenModifiedSentences = true;
    }
}

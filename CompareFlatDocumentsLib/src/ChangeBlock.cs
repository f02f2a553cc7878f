/*
 * Groups a run of diff tokens into one change block and can cut a mixed block into smaller ones.
 * ConsumeToken takes a token only if it fits the block's current kind. It files the token under
 * deletions, insertions or unmodified tokens, then refreshes the cached first and last tokens, the
 * block's DiffType and a completeness flag. Blocks are chained through Previous and Next, and a
 * new block can take over the single leftover unmodified token of a preceding Modified block.
 * Split tries style-based cut rules in a fixed order and yields the cut-off fragments before the
 * remainder; ChangeAttribute, Operations and ToString render a block for output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompareFlatDocuments.Lib
{
    public class ChangeBlock
    {
        /// <summary>
        /// First and last token of each side. UpdateState sets the first ones only while a side
        /// holds exactly one token, that is, when its first token arrives, and sets the last ones
        /// on every call.
        /// </summary>
        private Token FirstDeleted;
        private Token FirstInserted;
        private Token LastDeleted;
        private Token LastInserted;

        /// <summary>
        /// Cached IsText flags of those tokens; FirstTokenIsText and LastTokenIsText OR the deleted
        /// and inserted sides together.
        /// </summary>
        private bool FirstDeletedIsText;
        private bool FirstInsertedIsText;
        private bool FirstTokenIsText;
        private bool LastDeletedIsText;
        private bool LastInsertedIsText;
        private bool LastTokenIsText;

        /// <summary>
        /// Terminated flags of the last tokens, which GetIsComplete combines into
        /// LastTokensTerminated.
        /// </summary>
        private bool LastDeletedIsTerminated;
        private bool LastInsertedIsTerminated;
        private bool LastTokensTerminated;

        /// <summary>
        /// Set by ClassifyToken for each token and read by AddToken to pick the target list.
        /// SecondaryResolution is only ever reset to None, so every token lands in exactly one
        /// list.
        /// </summary>
        private DiffType Resolution;
        private DiffType SecondaryResolution;

        /// <summary>
        /// Starts true, so a block with no tokens yet counts as complete; UpdateState recomputes it
        /// after every added token.
        /// </summary>
        private bool IsComplete = true;

        /// <summary>
        /// Change number. GroupChanges copies it from the previous block and raises it for each
        /// non-Equal block, and SplitHeterogenousBlocks later renumbers all blocks, so an Equal
        /// block carries the number of the last change before it.
        /// </summary>
        public int Id;
        public ChangeBlock Previous;
        public ChangeBlock Next;
        public List<Token> Deletions = new List<Token>();
        public List<Token> Insertions = new List<Token>();
        public List<Token> Unmodified = new List<Token>();

        /// <summary>
        /// True until the block gets its first token; an empty block accepts a token of any type.
        /// </summary>
        public bool Empty;
        
        public DiffType Type;

        /// <summary>
        /// Links the new block behind previous and copies its Id. peekToken is the token about to
        /// be consumed, and it is read only when previous is a Modified block that holds unmodified
        /// tokens.
        /// </summary>
        public ChangeBlock(ChangeBlock previous, Token peekToken = null)
        {
            Empty = true;
            Previous = previous;

            if (Previous != null) 
            {
                Id = Previous.Id;
                Previous.Next = this;

                // Unmodified tokens in a Modified block come from deleted tags that ClassifyToken
                // treats as unmodified. If the next token is Equal and there is just one such
                // token, it moves here to join the following Equal run; every other case throws.
                if (Previous.Type == DiffType.Modified && Previous.Unmodified.Count > 0)
                {
                    if (peekToken.Type == DiffType.Equal && Previous.Unmodified.Count == 1)
                    {
                        Unmodified.Add(Previous.Unmodified[0]);
                        Previous.Unmodified.Clear();
                        // Leaves the block non-empty with Type Equal, so the Equal peek token
                        // consumed next is still compatible.
                        UpdateState();
                    }
                    else
                    {
                        throw new Exception($"Unexpected tokens stored in a change block: {String.Join(" ", Previous.Unmodified.Select(t => t.Text) ) }");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and leaves the block untouched when the token does not fit; the caller
        /// then starts a new block with that token.
        /// </summary>
        public bool ConsumeToken(Token token)
        {
            if (!TokenIsCompatible(token))
            {
                return false;
            }

            ClassifyToken(token);
            AddToken(token);
            UpdateState();
            return true;
        }

        /// <summary>
        /// Allowed sequences are Equal after Equal, Deleted after Deleted, and Inserted after
        /// Deleted, Modified or Inserted. A block therefore holds its deletions before its
        /// insertions. Once it has an insertion, a deleted or equal token starts a new block, and
        /// an Equal block takes only Equal tokens.
        /// </summary>
        private bool TokenIsCompatible(Token token)
        {
            if (Empty)
            {
                return true;
            }
            if (Type == DiffType.Equal && token.Type == Type)
            {
                return true;
            }
            if (Type == DiffType.Deleted && token.Type == Type)
            {
                return true;
            }
            if (Type == DiffType.Deleted && token.Type == DiffType.Inserted)
            {
                return true;
            }
            if (Type == DiffType.Modified && token.Type == DiffType.Inserted)
            {
                return true;
            }
            if (Type == DiffType.Inserted && token.Type == DiffType.Inserted)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Lazily yields the fragments cut from this block, then this block with whatever is left;
        /// the cuts happen while the sequence is enumerated. For a Modified block only the first
        /// splitter that finds a cut is applied.
        /// </summary>
        public IEnumerable<ChangeBlock> Split()
        {
            if (this.Type == DiffType.Modified)
            {
                if (SplitAtCommonStyleChange(out var fragments))
                {
                    foreach (var fragment in fragments)
                    {
                        yield return fragment;
                    }
                }
                else if (SplitAtInsertedStyle(out fragments))
                {
                    foreach (var fragment in fragments)
                    {
                        yield return fragment;
                    }
                }
                else if (SplitBeforeAnotherTooltip(out fragments))
                {
                    foreach (var fragment in fragments)
                    {
                        yield return fragment;
                    }
                }
            }

            // Type is read again here, so a Modified block whose remainder is Inserted after a cut
            // above can be cut once more at a tooltip.
            if (this.Type == DiffType.Inserted && SplitBeforeAnotherTooltip(out var tooltipFragments))
            {
                foreach (var fragment in tooltipFragments)
                {
                    yield return fragment;
                }
            }

            yield return this;
        }

        /// <summary>
        /// Maps the style of a deleted token to the styles of the next deleted token at which a
        /// block may be cut, provided the insertions show the same style change.
        /// </summary>
        private static Dictionary<string, HashSet<string>> _commonStyleChanges = new Dictionary<string, HashSet<string>>()
        {
            {"interni_poznamka_kurziva", new HashSet<string>() {"foliace", "text"}},
            {"interni_poznamka", new HashSet<string>() {"text"}},
            {"text", new HashSet<string>() {"doplneny_text", "bible_zkratka_knihy", "hyperlemma"}},
            {"bible_zkratka_knihy", new HashSet<string>() {"bible_cislo_kapitoly", "bible_cislo_verse", "text"}},
            {"bible_cislo_verse", new HashSet<string>() {"text"}},
            {"bible_cislo_kapitoly", new HashSet<string>() {"bible_cislo_verse"}},
        };

        /// <summary>
        /// Walks consecutive deletion pairs over a copy, since Deletions shrinks with each cut.
        /// When a pair's style change is listed and the insertions contain an adjacent pair with
        /// the same two styles, everything before that deletion and before that insertion moves
        /// into a new block. The remainder keeps the matched deletion and insertion, so it stays
        /// Modified and Type needs no update.
        /// </summary>
        private bool SplitAtCommonStyleChange(out List<ChangeBlock> blocks)
        {
            var deletions = new List<Token>(Deletions);
            blocks = new List<ChangeBlock>();
            Token lastDeleted = null;

            for (var i = 0; i < deletions.Count; i++)
            {
                var deletion = deletions[i];
                if (lastDeleted != null && 
                    lastDeleted.Style != null &&
                    _commonStyleChanges.TryGetValue(lastDeleted.Style, out var allowedInsertionStyles) && 
                    allowedInsertionStyles.Contains(deletion.Style)
                    )
                {
                    Token lastInserted = null;
                    for (var j = 0; j < Insertions.Count; j++)
                    {
                        var insertion = Insertions[j];
                        if (lastInserted != null && 
                            lastInserted.Style == lastDeleted.Style &&
                            insertion.Style == deletion.Style)
                        {
                            // Number of deletions already removed by earlier cuts; subtracting it
                            // turns the copy's index i into an index in Deletions. Example: 6
                            // copied deletions, 2 already cut and i = 4 give 2 deletions to move.
                            var cutDeletions = deletions.Count - Deletions.Count;
                            var deletionsBefore = i - cutDeletions;

                            var block = new ChangeBlock(null);
                            block.Deletions.AddRange(Deletions.Take(deletionsBefore));
                            block.Insertions.AddRange(Insertions.Take(j));
                            block.Type = block.UpdateType();

                            blocks.Add(block);
                            Deletions.RemoveRange(0, deletionsBefore);
                            Insertions.RemoveRange(0, j);
                            // The current insertion is now the first one, so the scan goes on
                            // from there.
                            j = 0;
                        }

                        // After a cut this is the insertion now at index 0, which pairs with
                        // Insertions[1] in the next round.
                        lastInserted = insertion;
                    }
                }

                lastDeleted = deletion;
            }
            return blocks.Count > 0;
        }

        /// <summary>
        /// For each deletion whose style is a key of _insertedStyles, finds the first pair of
        /// adjacent insertions where the earlier one has the deletion's style and the later one an
        /// allowed style. It then cuts through that deletion and through the later insertion into a
        /// new block. At most one cut is made per deletion, and Type is updated because the
        /// remainder may lose a whole side.
        /// </summary>
        private bool SplitAtInsertedStyle(out List<ChangeBlock> blocks)
        {
            var deletions = new List<Token>(Deletions);
            blocks = new List<ChangeBlock>();

            for (var i = 0; i < deletions.Count; i++ )
            {
                var deletion = deletions[i];
                if (deletion.Style != null &&
                    _insertedStyles.TryGetValue(deletion.Style, out var allowedInsertionStyles))
                {
                    Token lastInserted = null;

                    for (var j = 0; j < Insertions.Count; j++)
                    {
                        var insertion = Insertions[j];
                        if (lastInserted != null &&
                            lastInserted.Style == deletion.Style &&
                            allowedInsertionStyles.Contains(insertion.Style))
                        {
                            // i indexes the copy; earlier cuts have shortened Deletions.
                            var deletionsCut = i + 1 - (deletions.Count - Deletions.Count);
                            // Example: 5 copied deletions, 1 cut earlier and i = 2 move 2
                            // deletions, together with insertions 0 to j.
                            var block = new ChangeBlock(null);
                            block.Deletions.AddRange(Deletions.Take(deletionsCut));
                            block.Insertions.AddRange(Insertions.Take(j + 1));
                            block.Type = block.UpdateType();

                            blocks.Add(block);
                            Deletions.RemoveRange(0, deletionsCut);
                            Insertions.RemoveRange(0, j + 1);
                            Type = UpdateType();

                            break;
                        }

                        lastInserted = insertion;
                    }

                }
            }

            return blocks.Count > 0;
        }

        /// <summary>
        /// Style of a deletion mapped to the insertion styles that may follow an insertion of that
        /// same style.
        /// </summary>
        private static Dictionary<string, HashSet<string>> _insertedStyles = new Dictionary<string, HashSet<string>>()
        {
            {"bible_cislo_verse", new HashSet<string>() {"text"}},
        };

        /// <summary>
        /// Style of an insertion mapped to the styles of the next insertion before which a block is
        /// cut.
        /// </summary>
        private static Dictionary<string, HashSet<string>> _insertedTooltips = new Dictionary<string, HashSet<string>>()
        {
            {"pramen", new HashSet<string>() {"poznamka"} },
        };

        /// <summary>
        /// Cuts only at the first listed pair of adjacent insertions. The new block takes all
        /// deletions and the insertions before the pair's second token. This block keeps the
        /// remaining insertions and no deletions, so it becomes Inserted.
        /// </summary>
        private bool SplitBeforeAnotherTooltip(out List<ChangeBlock> blocks)
        {
            blocks = new List<ChangeBlock>();
            Token lastInserted = null;

            for (var j = 0; j < Insertions.Count; j++)
            {
                var insertion = Insertions[j];

                if (lastInserted != null && lastInserted.Style != null && 
                        _insertedTooltips.TryGetValue(lastInserted.Style, out var allowedTooltips) &&
                        allowedTooltips.Contains(insertion.Style))
                {
                    var block = new ChangeBlock(null);
                    block.Deletions.AddRange(Deletions);
                    block.Insertions.AddRange(Insertions.Take(j));
                    block.Type = block.UpdateType();
                    block.Empty = false;
                    blocks.Add(block);
                    Deletions.Clear();
                    Insertions.RemoveRange(0, j);
                    Type = UpdateType();

                    break;
                }

                lastInserted = insertion;
            }

            return blocks.Count > 0;
        }

        /// <summary>
        /// A null token counts as Equal. A deleted tag that follows a non-Equal block is treated as
        /// unmodified rather than deleted; other deleted tokens are Deleted, inserted ones
        /// Inserted, and equal ones stay Equal.
        /// </summary>
        private void ClassifyToken(Token token)
        {
            Resolution = DiffType.Equal;
            SecondaryResolution = DiffType.None;
            if (token == null)
            {
                return;
            }

            if (token.Type == DiffType.Deleted)
            {
                if (Previous != null && Previous.Type != DiffType.Equal && token.IsTag)
                {
                    Resolution = DiffType.Equal;
                    return;
                }
                Resolution = DiffType.Deleted;
                return;
            }
            
            if (token.Type == DiffType.Inserted)
            {
                Resolution = DiffType.Inserted;
                return;
            }

            if (IsComplete)
            {
                Resolution = DiffType.Equal;
                return;
            }
            
        }

        private void AddToken(Token token)
        {
            if (Resolution == DiffType.Deleted || SecondaryResolution == DiffType.Deleted)
            {
                Deletions.Add(token);
            }
            if (Resolution == DiffType.Inserted || SecondaryResolution == DiffType.Inserted)
            {
                Insertions.Add(token);
            }
            if (Resolution == DiffType.Equal || SecondaryResolution == DiffType.Equal)
            {
                Unmodified.Add(token);
            }
        }

        /// <summary>
        /// Runs after AddToken so that Type and the cached tokens reflect the lists. GetIsComplete
        /// reads the flags set here, so it comes last.
        /// </summary>
        private void UpdateState()
        {
            Empty = false;
            Type = UpdateType();

            if (Deletions.Count > 0)
            {
                if (Deletions.Count == 1)
                {
                    FirstDeleted = Deletions[0];
                    FirstDeletedIsText = FirstDeleted.IsText;
                }
                LastDeleted = Deletions[Deletions.Count - 1];
                LastDeletedIsTerminated = LastDeleted.IsTerminated;
                LastDeletedIsText = LastDeleted.IsText;
            }
            if (Insertions.Count > 0)
            {
                if (Insertions.Count == 1)
                {
                    FirstInserted = Insertions[0];
                    FirstInsertedIsText = FirstInserted.IsText;
                }
                LastInserted = Insertions[Insertions.Count - 1];
                LastInsertedIsTerminated = LastInserted.IsTerminated;
                LastInsertedIsText = LastInserted.IsText;
            }

            FirstTokenIsText = FirstDeletedIsText || FirstInsertedIsText;
            LastTokenIsText = LastDeletedIsText || LastInsertedIsText;
            IsComplete = GetIsComplete();
        }

        /// <summary>
        /// Deletions and insertions together give Modified, and one side alone gives Deleted or
        /// Inserted. Unmodified tokens count only when both sides are empty, which is why a
        /// Modified block can also carry one. With no tokens at all the result is None.
        /// </summary>
        public DiffType UpdateType()
        {

            if (Deletions.Count > 0)
            {
                if (Insertions.Count > 0)
                {
                    return DiffType.Modified;
                }
                return DiffType.Deleted;
            }
            if (Insertions.Count > 0)
            {
                return DiffType.Inserted;
            }
            if (Unmodified.Count > 0)
            {
                return DiffType.Equal;
            }
            return DiffType.None;
        }

        /// <summary>
        /// A side ends cleanly when it is empty or its last token is terminated or not text. If a
        /// side does not, the block is complete only with exactly one deletion and one insertion.
        /// Example: two deletions ending in an unterminated text token plus one insertion give 2 !=
        /// 1, so false.
        /// </summary>
        private bool GetIsComplete()
        {
            LastTokensTerminated = (
                (Deletions.Count == 0 || LastDeletedIsTerminated || !LastDeletedIsText) &&
                (Insertions.Count == 0 || LastInsertedIsTerminated || !LastInsertedIsText));
            if (!LastTokensTerminated)
            {
                if (Deletions.Count != Insertions.Count || Insertions.Count > 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the attributes for an element of one view: the change number and, in other, the
        /// text of the opposite side with double quotes escaped. For the current view that is the
        /// deleted text, for the previous view the inserted text. Modified blocks also get
        /// styleChanged, which is yes only when the first deleted and first inserted tokens differ
        /// in style; both lists are non-empty there, so indexing [0] holds.
        /// </summary>
        public string ChangeAttribute(bool current)
        {
            if (Type == DiffType.Equal)
            {
                return "";
            }
            if (Type != DiffType.Modified)
            {
                var tokenSeq = TokenSequence(current ? Deletions : Insertions);
                return $" change=\"{Id}\" other=\"{tokenSeq.Replace("\"", "&quot;")}\"";
            }

            var tokenSequence = TokenSequence(current ? Deletions : Insertions);
            var sureStyleChange = Deletions[0].Style != Insertions[0].Style ? "yes" : "not sure";
            return $" change=\"{Id}\" other=\"{tokenSequence.Replace("\"", "&quot;")}\" styleChanged=\"{sureStyleChange}\"";
        }

        /// <summary>
        /// Tokens a view shows for this block: the unmodified ones for Equal blocks, otherwise the
        /// insertions for the current view and the deletions for the previous one.
        /// </summary>
        public List<Token> Operations(bool current)
        {
            if (Type == DiffType.Equal)
            {
                return Unmodified;
            }
            if (!current)
            {
                return Deletions;
            }
            return Insertions;
        }

        /// <summary>
        /// Debug form: deletions between minus signs, insertions between plus signs, then the
        /// change number for non-Equal blocks.
        /// </summary>
        public override string ToString()
        {
            var id = Type != DiffType.Equal ? $" ({Id})" : "";
            if (Deletions.Count > 0)
            {
                if (Insertions.Count > 0)
                {
                    return "−" + TokenSequence(Deletions) + "− +" + TokenSequence(Insertions) + "+" + id;

                }
                return "−" + TokenSequence(Deletions) + "−" + id;
            }
            if (Insertions.Count > 0)
            {
                return "+" + TokenSequence(Insertions) + "+" + id;
            }
            if (Unmodified.Count > 0)
            {
                return TokenSequence(Unmodified) ;
            }
            return "empty";

        }

        /// <summary>
        /// Without markup only text tokens contribute their Text, so tags add nothing; with markup
        /// the string forms of all tokens are joined.
        /// </summary>
        private string TokenSequence(List<Token> operations, bool withMarkup = false)
        {
            if (withMarkup)
            {
                return String.Join("", operations);

            }
            else
            {
                return String.Join("", operations.Select(t => t.IsText ? t.Text : ""));
            }
        }
    }
}

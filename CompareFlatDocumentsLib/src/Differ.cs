/*
 * Compares two flat documents token by token and builds an inline diff for each side. Compare runs
 * NetDiff over the token lists, groups the ordered results into ChangeBlocks, splits mixed blocks
 * and renumbers them. It then optionally registers sync points and lets Emitter write the previous
 * and current views. Last, a marked line of the previous view loses its mark when the current view
 * has the same line, unmarked, within that change; this step reads the emitted lines and tokens,
 * so it must come after emitting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NetDiff;

namespace CompareFlatDocuments.Lib
{
    public class Differ
    {
        /// <summary>
        /// Inline diff views of the previous and current document, replaced on each Compare call.
        /// </summary>
        public FlatDocument InlineDiffPrevious;
        public FlatDocument InlineDiffCurrent;

        public void Compare(FlatDocument previous, FlatDocument current, 
            SyncPointsOptions syncPointsOptions = null, 
            CancellationToken? cancellationTokenWrapper = null)
        {
            // TokenComparer decides which tokens count as equal; the results are put in
            // LazyInsertFirst order before grouping.
            var diffOptions = new DiffOption<Token>();
            diffOptions.EqualityComparer = new TokenComparer();
            List<DiffResult<Token>> diffResults = new List<DiffResult<Token>>(DiffUtil.Diff(previous.Tokens, current.Tokens, diffOptions, cancellationTokenWrapper).Order(DiffOrderType.LazyInsertFirst));

            InlineDiffPrevious = new FlatDocument();
            InlineDiffCurrent = new FlatDocument();

            // Both steps are lazy; wrapping them in lists runs the grouping and splitting once,
            // here.
            List<ChangeBlock> rawChangeBlocks = new List<ChangeBlock>(GroupChanges(diffResults.Select(op => Token.ExtractToken(op))));
            List<ChangeBlock> changeBlocks = new List<ChangeBlock>(SplitHeterogenousBlocks(rawChangeBlocks));

            if (syncPointsOptions != null)
            {
                var syncPoints = new SyncPoints(syncPointsOptions);
                syncPoints.Add(changeBlocks);
            }

            // Both views are written from the same blocks; false selects the previous view and
            // true the current one, matching ChangeBlock.Operations.
            Emitter.CreateInlineDiff(changeBlocks, ref InlineDiffPrevious, false);
            Emitter.CreateInlineDiff(changeBlocks, ref InlineDiffCurrent, true);

            try
            {
                UnmarkUnchangedLines(this.InlineDiffPrevious, this.InlineDiffCurrent);
            }
            catch (ChangeNotFound ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// Feeds tokens into the current block until one is rejected, then yields that block and
        /// starts a new one linked to it with the rejected token. The Id is raised before a
        /// non-Equal block is yielded and the next block copies it, so ids run, for example, Equal
        /// 0, Deleted 1, Equal 1, Modified 2.
        /// </summary>
        private IEnumerable<ChangeBlock> GroupChanges(IEnumerable<Token> tokens)
        {
            var block = new ChangeBlock(null);
            foreach (var token in tokens)
            {
                if (!block.ConsumeToken(token))
                {
                    if (block.Type != DiffType.Equal)
                    {
                        block.Id++;
                    }

                    yield return block;
                    // The rejected token goes in as peekToken so the constructor can take over a
                    // leftover unmodified token. The new block is then empty or Equal with an
                    // Equal peek token, so consuming it succeeds.
                    block = new ChangeBlock(block, token);
                    block.ConsumeToken(token);
                }
            }

            if (block.Type != DiffType.Equal)
            {
                block.Id++;
            }
            yield return block;
        }

        /// <summary>
        /// Splits each block, relinks all fragments into one chain and numbers them afresh. Each
        /// non-Equal fragment gets the next number and each Equal one the number of the change
        /// before it, or 0 at the start. Example: Equal, a Modified block cut in two, Equal give 0,
        /// 1, 2, 2.
        /// </summary>
        private IEnumerable<ChangeBlock> SplitHeterogenousBlocks(IEnumerable<ChangeBlock> rawChangeBlocks)
        {
            ChangeBlock prevBlock = null;
            int id = 0;
            foreach (var block in rawChangeBlocks)
            {
                foreach (var subBlock in block.Split())
                {
                    subBlock.Previous = prevBlock;
                    if (prevBlock != null)
                    {
                        prevBlock.Next = subBlock;
                    }

                    if (subBlock.Type != DiffType.Equal)
                    {
                        id++;
                    }
                    subBlock.Id = id;
                    yield return subBlock;
                    prevBlock = subBlock;
                }
                
            }
        }

        /// <summary>
        /// Captures the number N from a change="N" attribute.
        /// </summary>
        Regex _changeNumberRegex = new Regex(@" change=""(\d+)""");
        private void UnmarkUnchangedLines(FlatDocument source, FlatDocument image)
        {
            var imageLines = image.Lines;
            var lineNoForChangeNo = new Dictionary<int, int>() {{0, 0}};
            // Counts the lines that still carry the same change number, so MarkTagAsUnchanged can
            // find the n-th token with that mark.
            int occurrence = 0;
            foreach (var line in source.Lines)
            {
                var match = _changeNumberRegex.Match(line);
                if (!match.Success)
                {
                    continue;
                }


                var changeNo = int.Parse(match.Groups[1].Value);
                int imageLineNo;
                if (!lineNoForChangeNo.TryGetValue(changeNo, out imageLineNo))
                {
                    
                    occurrence = 0;
                    try
                    {
                        imageLineNo = lineNoForChangeNo[changeNo - 1];
                    }
                    catch (KeyNotFoundException)
                    {
                        throw new ChangeNotFound($"Previous change with number {changeNo - 1} is not marked in the document. The current line is: {line}");
                    }


                    // If the mark never appears in the image, nothing is recorded, so the next
                    // source line with this number repeats the search and resets occurrence.
                    for (var i = imageLineNo; i < imageLines.Length; i++)
                    {
                        if (imageLines[i].Contains(match.Groups[0].Value))
                        {
                            imageLineNo = lineNoForChangeNo[changeNo] = i;
                            break;
                        }
                    }
                }
                // The source line without its mark. Scanning the image from the change's first
                // line, an identical line means this element did not really change. The scan stops
                // at the first line that neither matches nor carries the same change number.
                var tagAlone = line.Replace(match.Groups[0].Value, "");
                for (var i = imageLineNo; i < imageLines.Length; i++)
                {
                    var imageLine = imageLines[i];
                    var imageMatch = _changeNumberRegex.Match(imageLine);

                    if (imageLine == tagAlone)
                    {
                        MarkTagAsUnchanged(source, match.Groups[0].Value, occurrence);
                        // The unmarked token no longer counts among the marked ones.
                        occurrence--;
                        break;
                    }
                    else if (!imageMatch.Success || int.Parse(imageMatch.Groups[1].Value) != changeNo)
                    {
                        break;
                    }
                }
                occurrence++;
            }
        }

        /// <summary>
        /// Removes the mark from the occurrence-th token (counted from 0) that contains it. The
        /// search repeats from the start for every call.
        /// </summary>
        private void MarkTagAsUnchanged(FlatDocument source, string change, int occurrence)
        {
            var tokens = source.Tokens;
            for (var i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Text.Contains(change))
                {
                    if (occurrence == 0)
                    {
                        // Replace removes every copy of the mark in this token's text.
                        tokens[i].Text = tokens[i].Text.Replace(change, "");
                        break;
                    }
                    occurrence--;
                }

            }
        }

        /// <summary>
        /// Wraps the diff in an XML declaration and a body root element and writes it to
        /// outputPath, replacing any existing file.
        /// </summary>
        public static void WriteDiff(string diff, string outputPath)
        {
            using (StreamWriter sw = new StreamWriter(outputPath))
            {
                sw.Write("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\n<body>" + diff + "\n</body>\n");
            }
        }

    }

    /// <summary>
    /// Raised when a change number turns up before the line of its predecessor has been recorded.
    /// </summary>
    class ChangeNotFound : Exception
    {
        public ChangeNotFound(string message) : base(message)
        {
        }
    }
}

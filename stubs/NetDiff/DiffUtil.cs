// Stands in for the NetDiff package, which the NuGet registry here does not serve.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NetDiff
{
    public static class DiffUtil
    {
        /// <summary>
        /// A shortest edit script (longest common subsequence) of seq1 into seq2, found with the
        /// O((N+M)D) greedy algorithm. The token is checked once per edit distance tried.
        /// </summary>
        public static IEnumerable<DiffResult<T>> Diff<T>(IEnumerable<T> seq1, IEnumerable<T> seq2, DiffOption<T> option, CancellationToken? cancellationToken = null)
        {
            var a = seq1.ToArray();
            var b = seq2.ToArray();
            var comparer = option?.EqualityComparer ?? EqualityComparer<T>.Default;
            int n = a.Length, m = b.Length, max = n + m;
            // trace[d] holds the furthest x reached on each diagonal k = x - y, stored at k + d.
            var trace = new List<int[]>();
            var v = new int[] { 0 };
            for (int d = 0; d <= max; d++)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                var next = new int[2 * d + 1];
                bool done = false;
                for (int k = -d; k <= d && !done; k += 2)
                {
                    int x;
                    if (d == 0)
                        x = 0;
                    else if (k == -d || (k != d && v[k - 1 + d - 1] < v[k + 1 + d - 1]))
                        x = v[k + 1 + d - 1];
                    else
                        x = v[k - 1 + d - 1] + 1;
                    int y = x - k;
                    while (x < n && y < m && comparer.Equals(a[x], b[y]))
                    {
                        x++;
                        y++;
                    }
                    next[k + d] = x;
                    done = x >= n && y >= m;
                }
                trace.Add(next);
                v = next;
                if (done)
                    break;
            }
            return Backtrack(a, b, trace);
        }

        private static List<DiffResult<T>> Backtrack<T>(T[] a, T[] b, List<int[]> trace)
        {
            var results = new List<DiffResult<T>>();
            int x = a.Length, y = b.Length;
            for (int d = trace.Count - 1; d >= 0; d--)
            {
                int k = x - y;
                int prevK, prevX;
                if (d == 0)
                {
                    prevK = 0;
                    prevX = 0;
                }
                else
                {
                    var v = trace[d - 1];
                    prevK = (k == -d || (k != d && v[k - 1 + d - 1] < v[k + 1 + d - 1])) ? k + 1 : k - 1;
                    prevX = v[prevK + d - 1];
                }
                int prevY = prevX - prevK;
                int startX = d == 0 ? 0 : (prevK == k + 1 ? prevX : prevX + 1);
                int startY = startX - k;
                while (x > startX && y > startY)
                {
                    x--;
                    y--;
                    results.Add(new DiffResult<T>(a[x], b[y], DiffStatus.Equal));
                }
                if (d > 0)
                {
                    if (prevK == k + 1)
                        results.Add(new DiffResult<T>(default, b[prevY], DiffStatus.Inserted));
                    else
                        results.Add(new DiffResult<T>(a[prevX], default, DiffStatus.Deleted));
                }
                x = prevX;
                y = prevY;
            }
            results.Reverse();
            return results;
        }

        /// <summary>
        /// LazyInsertFirst: inside each run of non-equal results one insertion and one deletion
        /// alternate, beginning with an insertion, while both last; the longer side's rest follows.
        /// </summary>
        public static IEnumerable<DiffResult<T>> Order<T>(this IEnumerable<DiffResult<T>> results, DiffOrderType orderType)
        {
            var inserted = new List<DiffResult<T>>();
            var deleted = new List<DiffResult<T>>();
            foreach (var result in results)
            {
                if (result.Status == DiffStatus.Equal)
                {
                    foreach (var change in Alternate(inserted, deleted))
                        yield return change;
                    yield return result;
                }
                else
                {
                    (result.Status == DiffStatus.Inserted ? inserted : deleted).Add(result);
                }
            }
            foreach (var change in Alternate(inserted, deleted))
                yield return change;
        }

        private static IEnumerable<DiffResult<T>> Alternate<T>(List<DiffResult<T>> first, List<DiffResult<T>> second)
        {
            for (int i = 0; i < first.Count || i < second.Count; i++)
            {
                if (i < first.Count)
                    yield return first[i];
                if (i < second.Count)
                    yield return second[i];
            }
            first.Clear();
            second.Clear();
        }
    }
}

using System.Collections.Generic;

namespace CompareFlatDocuments.Lib
{
    public class TokenComparer : IEqualityComparer<Token>
    {
        /// <summary>
        /// Style and the table ids take part, so the same text in another cell or style counts as a
        /// change.
        /// </summary>
        public bool Equals(Token a, Token b)
        {
            // Pozor - do styluji se mohou prirazovat i metadata (systemove styly) - id tabulek a radku. Toto nelze delat!
            return a.Text == b.Text && a.Style == b.Style && a.TableId == b.TableId && a.RowId == b.RowId && a.CellId == b.CellId;
        }

        public int GetHashCode(Token token)
        {
            return token.Text.GetHashCode() ^ (token.Style?.GetHashCode() ?? 0) ^ token.TableId.GetHashCode() ^ token.RowId.GetHashCode() ^ token.CellId.GetHashCode();
        }
    }
}

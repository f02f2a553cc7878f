// Stands in for the NetDiff package, which the NuGet registry here does not serve.
using System.Collections.Generic;

namespace NetDiff
{
    public enum DiffStatus
    {
        Equal,
        Inserted,
        Deleted,
        Modified
    }

    public enum DiffOrderType
    {
        LazyInsertFirst
    }

    /// <summary>
    /// One step of an edit script: Obj1 is set for Equal and Deleted, Obj2 for Equal and Inserted.
    /// </summary>
    public class DiffResult<T>
    {
        public T Obj1;
        public T Obj2;
        public DiffStatus Status;

        public DiffResult(T obj1, T obj2, DiffStatus status)
        {
            Obj1 = obj1;
            Obj2 = obj2;
            Status = status;
        }
    }

    public class DiffOption<T>
    {
        public IEqualityComparer<T> EqualityComparer;
    }
}

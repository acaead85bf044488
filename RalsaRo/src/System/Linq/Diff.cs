/*
 * Result shape of ToDiff: items added, removed and present on both sides.
 */
using System.Collections.Generic;

namespace System.Linq
{
    public class Diff<TOuter>
    {
        public List<TOuter> Added;
        public List<TOuter> Removed;
        public List<TOuter> Overlapped;

    }
}

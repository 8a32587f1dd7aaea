using System.Collections.Generic;
using InfInfo = WinUtils.Utils.InfInfo;

namespace CalviMex
{
    /// <summary>
    /// INF data is the same driver when the DriverVer versions are equal.
    /// </summary>
    public class InfInfoDriverVerComparer : IEqualityComparer<InfInfo>
    {
        public bool Equals(InfInfo x, InfInfo y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.DriverVer == y.DriverVer;
        }

        public int GetHashCode(InfInfo obj)
        {
            return obj.DriverVer?.GetHashCode() ?? 0;
        }
    }
}

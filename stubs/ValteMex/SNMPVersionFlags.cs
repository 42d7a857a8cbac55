// Stand-in for the maker's ValteMex.SNMP.SNMPVersionFlags, which cannot be had here.
using System;

namespace ValteMex.SNMP
{
    [Flags]
    public enum SNMPVersionFlags
    {
        None = 0,
        V1 = 1,
        V2 = 2,
        V3 = 4
    }
}

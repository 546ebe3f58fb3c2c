using System;
using System.Collections.Generic;

/// <summary>
/// Expected SHA-256 of each v28 damage page, in the same uppercase hex with no dashes as the other
/// tables. The real v28 pages are not in this repository: the pages shipped in atu-damage-v28 are
/// blank placeholders, and these are their digests.
/// </summary>
static class DamageV28
{
    internal static readonly Dictionary<string, string> Digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "damage-0.spr", "55B940386035FD11E00120F934FEF2B437A315C54845818229A7ECBA58F7187E" },
        { "damage-1.spr", "EFAA50C996E7F8F3C45A68599DB280B33E8F2770BB850E0C01A00322E59BA1B5" },
        { "damage-2.spr", "21CA61CEC1D835DE5DA8EDE7C53029A2A62F02E3C4CF5DBA8FEA42DE25874AE0" }
    };
}

/*
 * Immutable record pairing a kill count and tag with kill offsets and hits.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BriteRia.Clips.Core
{
    public sealed record RecountOld(int Kills, string Tag, List<double> KillOffsets, List<KillHit> Hits);
}

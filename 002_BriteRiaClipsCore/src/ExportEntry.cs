using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteRia.Clips.Core;

/// <summary>
/// Records finished exports and compilations.
///
/// This is the asset tab's memory of its own outputs, separate from the clips that
/// built them.
/// </summary>
public sealed class ExportEntry
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "export";
    public int LimitMb { get; set; }
    public bool Vertical { get; set; }

    /// <summary>Clip ids this export was built from.</summary>
    public List<string> Sources { get; set; } = [];

    /// <summary>Path of the thumbnail; empty when there is none.</summary>
    public string Thumb { get; set; } = "";

    /// <summary>
    /// Unix time in seconds, fraction allowed.
    /// </summary>
    public double Created { get; set; }
    public long Size { get; set; }
    public double Duration { get; set; }

    /// <summary>
    /// Derived from Created, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public DateTime CreatedLocal =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(Created * 1000)).LocalDateTime;
}

/*
 * Groups clips under an id and folder, deriving the time span and kill total from the clips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BriteRia.Clips.Core;

public sealed class Session
{
    public Session(string id, List<Clip> clips, string folder)
    {
        Id = id;
        Clips = clips;
        Folder = folder;
    }

    public string Id { get; }

    public List<Clip> Clips { get; }
    public string Folder { get; }

    /// <summary>
    /// Recomputed on every read; throws if Clips is empty.
    /// </summary>
    public double Start => Clips.Min(c => c.Created);
    public double End => Clips.Max(c => c.Created);

    /// <summary>
    /// Gives 0 when Clips is empty.
    /// </summary>
    public int Kills => Clips.Sum(c => c.Kills);
}

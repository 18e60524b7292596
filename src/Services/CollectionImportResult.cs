/*
 * Holds the outcome of a collection membership import: a failure flag, two message lists and four
 * counters, each starting at zero.
 */
namespace MelveVo.Plugin.Misc.SimpleCollection.Services;

/// <summary>
/// Represents the result of a collection membership import
/// </summary>
public class CollectionImportResult
{
    #region Properties

    public bool Failed { get; set; }

    /// <summary>
    /// Get-only and created empty, so it is never null and callers add entries rather than
    /// replacing the list.
    /// </summary>
    public List<string> Errors { get; } = new List<string>();

    public List<string> NotCleanedCollections { get; } = new List<string>();

    public int Inserted { get; set; }

    public int Updated { get; set; }

    public int Unchanged { get; set; }

    public int Removed { get; set; }

    #endregion
}

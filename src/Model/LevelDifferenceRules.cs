using System.Collections.Generic;

namespace Bririto.Addin.Model;

public static class LevelDifferenceRules
{
    /// <summary>
    /// A shared empty array lets All return without allocating when the model or its collection is
    /// null.
    /// </summary>
    static readonly LevelDifferenceArrow[] EmptyList = [];

    // Read-only enumeration must not allocate; add an overlay to initialize the list.
    public static IReadOnlyList<LevelDifferenceArrow> All(ChartModel model) =>
        (IReadOnlyList<LevelDifferenceArrow>)model?.LevelDifferences ?? EmptyList;

    public static List<LevelDifferenceArrow> Ensure(ChartModel model)
    {
        // A null model gets a detached list, so additions to it are not stored anywhere.
        if (model is null) return new List<LevelDifferenceArrow>();
        model.LevelDifferences ??= new List<LevelDifferenceArrow>();
        return model.LevelDifferences;
    }

    public static LevelDifferenceArrow At(ChartModel model, int index)
    {
        var items = All(model);
        return index < 0 || index >= items.Count ? null : items[index];
    }

    /// <summary>
    /// One-way migration: expose the retained legacy object as
    /// the first collection item.  Call before adding a second overlay.
    /// </summary>
    public static void Migrate(ChartModel model)
    {
        if (model?.LevelDifference is null) return;
        // An existing non-empty collection takes precedence, so the legacy object is never added
        // twice.
        if (model.LevelDifferences is { Count: > 0 }) return;
        model.LevelDifferences = new List<LevelDifferenceArrow> { model.LevelDifference };
    }

    public static void SyncLegacy(ChartModel model)
    {
        if (model is null) return;
        // Keeps the legacy single property equal to the first overlay, or null once the collection
        // is empty or absent.
        model.LevelDifference = model.LevelDifferences is { Count: > 0 }
            ? model.LevelDifferences[0] : null;
    }
}

/*
 * How a category is matched: by the prefab of a spawned object, or by the name of a location.
 */
namespace MireNex
{
    public enum MatchKind
    {
        Prefab,
        Location,
    }
}

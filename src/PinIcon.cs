/*
 * The map icons a category can use. Each value is the game's Minimap.PinType number for that icon,
 * because Settings.IconFor casts it by number.
 */
namespace MireNex
{
    public enum PinIcon
    {
        Fire = 0,
        Home = 1,
        Hammer = 2,
        Dot = 3,
        Rune = 6,
    }
}

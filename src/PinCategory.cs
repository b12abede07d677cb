/*
 * Holds one pin category's settings as plain public fields: its id, section and description,
 * default state and icon, matching options, and the object names it covers.
 */
namespace MireNex
{
    public sealed class PinCategory
    {
        public string Id;
        public string Section;
        public string Description;
        public bool DefaultEnabled;
        public PinIcon DefaultIcon;

        public MatchKind Kind;
        public bool Depletable;
        public bool IncludePlayerBuilt;
        public string[] Names;
    }
}

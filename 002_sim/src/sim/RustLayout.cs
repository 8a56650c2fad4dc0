/*
 * Builds a new MapLayout by passing it to AddSpecObjects before returning it.
 */
namespace Solrivio.Sim
{
    public static partial class RustLayout
    {
        public static MapLayout Build()
        {
            MapLayout m = new MapLayout();
            AddSpecObjects(m);
            return m;
        }
    }
}

/*
 * Each Build call creates a new MapLayout, passes it to AddSpecObjects, then returns it.
 */
namespace Solrivio.Sim
{
    public static partial class NuketownLayout
    {
        public static MapLayout Build()
        {
            MapLayout m = new MapLayout();
            AddSpecObjects(m);
            return m;
        }
    }
}

// Stand-in for the vendor's DORVETRO.PKEY library: the factory of the vendor's device property
// keys that the code hands to DORVETRO.CM.
namespace DORVETRO.PKEY
{
    public static class PropertyKey
    {
        private sealed class DORVETROPropertyKeyFactory : CM.PropertyKeyFactory { }

        public static CM.PropertyKeyFactory DORVETROFactory { get; } = new DORVETROPropertyKeyFactory();
    }
}

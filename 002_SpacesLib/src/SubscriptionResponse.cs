/*
 * Deserialization targets for the subscription response; Subscription carries only the
 * goodStanding flag.
 */
namespace SpacesLib
{
    internal class Subscription
    {
        public bool goodStanding { get; set; }
    }

    internal class SubscriptionResponse
    {
        public Entitlements entitlements { get; set; }
        public Subscription subscription { get; set; }
        public Plan plan { get; set; }
    }
}

/*
 * Reasons a subscription can end, plus None for no reason.
 */
namespace MinoTia.WSEventing.Common
{
    public enum SubscriptionEndCode
    {
        DeliveryFailure,
        SourceShuttingDown,
        SourceCanceling,
        None
    }
}

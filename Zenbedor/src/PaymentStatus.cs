/*
 * Names the status strings a payment can carry, including "ok" for billed.
 */
namespace Zenbedor
{
   public struct PaymentStatus
    {
        public const string Cancelled = "cancelled";
        public const string Pending = "pending";
        public const string Failed = "failed";
        public const string Billed = "ok";
    }
}

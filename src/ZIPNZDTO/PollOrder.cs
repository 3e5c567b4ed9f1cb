/*
 * Extends the NZ purchase input with a store ID and defines a polled order with its line items.
 */
using System.Collections.Generic;

namespace FendaRix.ZIPNZDTO
{
    /// <summary>
    /// Caller-side input for the NZ purchase; it carries credentials in
    /// plain string properties.
    /// </summary>
    public partial class CreatePurchaseRequestInfo
    {
        public string StoreId { get; set; }
    }

    public partial class PollOrder
    {
        public string orderId { get; set; }
        public string orderNumber { get; set; }
        /// <summary>
        /// Amount, quantity and price are single-precision floats, holding about seven significant
        /// digits.
        /// </summary>
        public float amount { get; set; }
        /// <summary>
        /// Creation time stays a string, and parsing is left to callers.
        /// </summary>
        public string createdDateTime { get; set; }
        public List<PollOrderItem> items { get; set; }
    }

    public class PollOrderItem
    {
        public string description { get; set; }
        public string name { get; set; }
        public string sku { get; set; }
        public float quantity { get; set; }
        public float price { get; set; }
    }
}

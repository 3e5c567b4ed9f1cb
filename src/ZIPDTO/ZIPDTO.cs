using System.Collections.Generic;

namespace FendaRix.ZIPDTO
{
    /// <summary>
    /// Request body for creating an order; property names are lower camel case because the
    /// serializer writes them exactly as declared.
    /// </summary>
    public class OrderWrapper
    {
        public Originator originator { get; set; }
        public string refCode { get; set; }
        /// <summary>
        /// Held as a float, so cent amounts may not be exact; the order totals below are strings
        /// instead.
        /// </summary>
        public float payAmount { get; set; }
        public string capture { get; set; }
        public AccountIdentifier accountIdentifier { get; set; }
        public string requiresAck { get; set; }
        public Metadata metadata { get; set; }
        /// <summary>
        /// Line items here use OrderLine, while OrderInfo carries OrderLineInfo, so callers must
        /// map one to the other.
        /// </summary>
        public Order order { get; set; }
    }

    public class Metadata
    {
        public string partner { get; set; }
    }
    public class Originator
    {
        public string locationId { get; set; }
        public string deviceRefCode { get; set; }
        public StaffActor staffActor { get; set; }
    }
    public class AccountIdentifier
    {
        public string method { get; set; }
        public string value { get; set; }
    }
    public class Order
    {
        public string totalAmount { get; set; }
        public string shippingAmount { get; set; }
        public string taxAmount { get; set; }
        public List<OrderLine> items { get; set; }
    }
    public class StaffActor
    {
        public string refCode { get; set; }
    }

    /// <summary>
    /// refundAmount is a float while RefundInfo.RefundAmount is a string, so the value has to be
    /// parsed before sending.
    /// </summary>
    public class RefundWrapper
    {
        public string refCode { get; set; }
        public float refundAmount { get; set; }
        public Originator originator { get; set; }
    }

    /// <summary>
    /// Shares its name with ZIPNZDTO.VoidOrder; code that imports both namespaces must qualify it.
    /// </summary>
    public class VoidOrder
    {
        public Originator originator { get; set; }
        public string refCode { get; set; }
    }

    /// <summary>
    /// Status reply; the int fields fail to deserialize if the service sends them as non-numeric
    /// text.
    /// </summary>
    public class ZipOrder
    {
        public int id { get; set; }
        public int locationId { get; set; }
        public string refCode { get; set; }
        public string status { get; set; }
        public string reason { get; set; }
        public int receipt_number { get; set; }
    }
}

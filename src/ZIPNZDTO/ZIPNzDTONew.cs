using System.Collections.Generic;

namespace FendaRix.ZIPNZDTO
{
    /// <summary>
    /// Caller-side input for the pay-later provider's second country; it carries credentials in
    /// plain string properties.
    /// </summary>
    public class CreatePurchaseRequestInfo
    {
        public string ApiUserId { get; set; }
        public string ApiUserPassword { get; set; }
        public string CustomerCode { get; set; }
        public string OrderNumber { get; set; }
        public string StaffCode { get; set; }
        public string StoreId { get; set; }
        public string TerminalId { get; set; }
        public string PayAmount { get; set; }
        public List<CreatePurchaseRequestLineInfo> OrderLines { get; set; }
    }

    public class CreateOrder
    {
        public string customerApprovalCode { get; set; }
        /// <summary>
        /// The @ prefix is required because operator is a C# keyword; it still serializes as
        /// "operator".
        /// </summary>
        public string @operator { get; set; }
        /// <summary>
        /// A float here, while PayAmount in the request info is a string and must be parsed first.
        /// </summary>
        public float amount { get; set; }
        public string merchantReference { get; set; }
        public string paymentFlow { get; set; }
        public List<CreateOrderItem> items { get; set; }
    }

    public class CreateOrderItem
    {
        public string description { get; set; }
        public string name { get; set; }
        public string sku { get; set; }
        public float quantity { get; set; }
        public float price { get; set; }
    }

    /// <summary>
    /// Pascal-case OrderId still binds to "orderId" when JavaScriptSerializer matches names without
    /// regard to case.
    /// </summary>
    public class CreateOrderResponse
    {
        public string OrderId { get; set; }
    }

    public class RefundPurchaseRequestInfo
    {
        public string ApiUserId { get; set; }
        public string ApiUserPassword { get; set; }
        public string StaffCode { get; set; }
        public string TerminalId { get; set; }
        public string RefundAmount { get; set; }
        public string OriginalInvoiceNumber { get; set; }
        public string RefundInvoiceNumber { get; set; }
    }

    /// <summary>
    /// merchantRefundReference is the field that can carry RefundInvoiceNumber.
    /// </summary>
    public class RefundOrder
    {
        public string @operator { get; set; }
        public float amount { get; set; }
        public string merchantRefundReference { get; set; }
    }

    public class VoidPurchaseRequestInfo
    {
        public string ApiUserId { get; set; }
        public string ApiUserPassword { get; set; }
        public string OrderNumber { get; set; }
        public string StaffCode { get; set; }
        public string TerminalId { get; set; }
    }

    /// <summary>
    /// cancelOrderId is the field that can carry VoidPurchaseRequestInfo.OrderNumber.
    /// </summary>
    public class VoidOrder
    {
        public string cancelOrderId { get; set; }
        public string @operator { get; set; }
    }

    /// <summary>
    /// Status reply; createdDateTime stays a string, so no date parsing happens during
    /// deserialization.
    /// </summary>
    public class PollOrder
    {
        public string orderId { get; set; }
        public string orderNumber { get; set; }
        public string orderStatus { get; set; }
        public float amount { get; set; }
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

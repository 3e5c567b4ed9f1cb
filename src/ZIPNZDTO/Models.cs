/*
 * Data shapes for the ZipPayNz flow. The *Info classes are read from the caller's JSON with every
 * value as a string. ZipPayNz parses the amounts and quantities into the float fields of
 * CreateOrder, CreateOrderItem and RefundOrder before serializing them. CreateOrderResponse and
 * PollOrder are read back from the API. AuthToken and AuthTokenResponse carry the credentials
 * exchange that comes before each public call.
 */
using System.Collections.Generic;

namespace FendaRix.ZIPNZDTO
{
    #region Models
    public partial class CreatePurchaseRequestInfo
    {
        /// <summary>
        /// ApiUserId and ApiUserPassword are sent as client_id and client_secret when a bearer
        /// token is requested.
        /// </summary>
        public string ApiUserId{get;set;}
        public string ApiUserPassword { get; set; }
        /// <summary>
        /// TerminalId is sent in the partpay-terminalid request header, not in the JSON body.
        /// </summary>
        public string TerminalId { get; set; }
        public string CustomerCode { get; set; }
        public string StoreCode { get; set; }
        public string StaffCode { get; set; }
        public string OrderNumber { get; set; }
        public string TotalAmount { get; set; }
        public string PayAmount { get; set; }
        public string Freight { get; set; }
        public string Gst { get; set; }
        public List<CreatePurchaseRequestLineInfo> OrderLines { get; set; }
    }

    public class CreatePurchaseRequestLineInfo
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string Quantity { get; set; }
        public string Rate { get; set; }
    }

    public class RefundPurchaseRequestInfo
    {
        public string ApiUserId { get; set; }
        public string ApiUserPassword { get; set; }
        public string TerminalId { get; set; }
        public string RefundInvoiceNumber { get; set; }
        public string RefundAmount { get; set; }
        public string StaffCode { get; set; }
        public string OriginalInvoiceNumber { get; set; }
    }

    public class VoidPurchaseRequestInfo
    {
        public string ApiUserId { get; set; }
        public string ApiUserPassword { get; set; }
        public string TerminalId { get; set; }
        public string StaffCode { get; set; }
        public string OrderNumber { get; set; }
    }


    public class CreateOrder
    {
        public string customerApprovalCode { get; set; }
        /// <summary>
        /// The @ prefix lets a C# keyword be used as a property name. The property still serializes
        /// as "operator".
        /// </summary>
        public string @operator { get; set; }
        public float amount { get; set; }
        public string merchantReference { get; set; }
        public string paymentFlow { get; set; }
        public List<CreateOrderItem> items { get; set; }
    }

    /// <summary>
    /// ZipPayNz fills both name and sku from the input line's Code.
    /// </summary>
    public class CreateOrderItem
    {
        public string name { get; set; }
        public string description { get; set; }
        public float quantity { get; set; }
        public float price { get; set; }
        public string sku { get; set; }
    }

    public class CreateOrderResponse
    {
        public string OrderStatus { get; set; }
        public string OrderId { get; set; }
    }

    public partial class PollOrder
    {
        public string orderStatus { get; set; }
    }

    /// <summary>
    /// Only cancelOrderId and operator are set; refCode is left null.
    /// </summary>
    public class VoidOrder
    {
        public string cancelOrderId { get; set; }
        public string @operator { get; set; }
        public string refCode { get; set; }
    }

    public class RefundOrder
    {
        /// <summary>
        /// This is nullable, so an unset amount would serialize as null. ZipPayNz always sets it
        /// from the parsed refund amount.
        /// </summary>
        public float? amount { get; set; }
        public string merchantRefundReference { get; set; }
        public string @operator { get; set; }
    }

    #region Token Creation Classes
    /// <summary>
    /// Field names stay in snake case because they are the JSON field names of the
    /// client-credentials token request.
    /// </summary>
    public class AuthToken
    {    
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string audience { get; set; }
        public string grant_type { get; set; }
    }

    public class AuthTokenResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
    }


    #endregion
	#endregion Models

}

using System.Collections.Generic;

namespace FendaRix.ZIPDTO
{
    /// <summary>
    /// Input received as text through the COM interface; every amount is a string and must be
    /// parsed before building an OrderWrapper.
    /// </summary>
    public class OrderInfo
    {
        public string OrderNumber { get; set; }
        public string StaffCode { get; set; }
        public string PaymentType { get; set; }
        public string CustomerCode { get; set; }
        public string StoreCode { get; set; }
        public string PayAmount { get; set; }
        public string TotalAmount { get; set; }
        public string Freight { get; set; }
        public string Gst { get; set; }
        public string ApiToken { get; set; }
        public List<OrderLineInfo> OrderLines { get; set; }
    }
}

namespace FendaRix.ZIPDTO
{
    /// <summary>
    /// RefundInvoiceNumber has no counterpart in RefundWrapper as declared here.
    /// </summary>
    public class RefundInfo
    {
        public string ZipOrderNumber { get; set; }
        public string StaffCode { get; set; }
        public string StoreCode { get; set; }
        public string RefundAmount { get; set; }
        public string ApiToken { get; set; }
        public string RefundInvoiceNumber { get; set; }
    }
}

namespace FendaRix.ZIPDTO
{
    /// <summary>
    /// Meant for status lookups as well as cancels.
    /// </summary>
    public class OrderStatusInfo
    {
        public string OrderNumber { get; set; }
        public string StoreCode { get; set; }
        public string ApiToken { get; set; }
    }
}

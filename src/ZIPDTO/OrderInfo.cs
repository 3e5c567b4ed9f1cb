/*
 * Adds a free-text payment type to the partial OrderInfo class.
 */
namespace FendaRix.ZIPDTO
{
    public partial class OrderInfo
    {
        public string PaymentType { get; set; }
    }
}

/*
 * Adds location, reference, reason and integer receipt number fields to the partial ZipOrder.
 */
namespace FendaRix.ZIPDTO
{
    public partial class ZipOrder
    {
        public int locationId { get; set; }
        public string refCode { get; set; }
        public string reason { get; set; }
        public int receipt_number { get; set; }
    }
}

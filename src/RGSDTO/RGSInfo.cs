/*
 * Defines plain data classes for a purchase order: login details, then an order holding a payment,
 * a delivery address and a list of lines. Every scalar value, amounts and quantities included, is
 * typed as string, so any number formatting falls to the code that fills them.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace FendaRix.RGSDTO
{
    /// <summary>
    /// Login details, kept apart from the order data.
    /// </summary>
    public class AuthentificationInfo
    {
        public string Account { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class Payment
    {
        public string method { get; set; }
        public string reference { get; set; }
        public string amount { get; set; }
        public string currency_code { get; set; }
        public string bank_code { get; set; }
        public string tax_rate_code { get; set; }
    }

    public class PurchaseOrder
    {
        public string customer_reference { get; set; }
        public string debtor { get; set; }
        public string delivery_instructions { get; set; }
        public DeliveryAddress delivery_address { get; set; }
        public Payment payment { get; set; }
        /// <summary>
        /// Lines stays null until set, so a reader must check it before iterating.
        /// </summary>
        public List<PurchaseOrderLine> lines { get; set; }
    }

    public class DeliveryAddress
    {
        /// <summary>
        /// Seven free-form address lines, with postcode and phone held apart.
        /// </summary>
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string address3 { get; set; }
        public string address4 { get; set; }
        public string address5 { get; set; }
        public string address6 { get; set; }
        public string address7 { get; set; }
        public string postcode { get; set; }
        public string phone { get; set; }
    }

    public class PurchaseOrderLine
    {
        public string quantity { get; set; }
        public string type { get; set; }
        public string item_code { get; set; }
    }
}

/*
 * Data shapes for the purchase and refund flow in ZipPayAU. OrderInfo and RefundInfo are read from
 * the caller's JSON. ZipPayAU copies their values into OrderWrapper, RefundWrapper and VoidOrder,
 * and JavaScriptSerializer turns those into request bodies. ZipOrder is read back from each
 * purchase response and each poll. Property names are used as the JSON field names exactly as
 * written, so renaming a property changes the wire format.
 */
using System.Collections.Generic;

namespace FendaRix.ZIPDTO
{
    #region Purchase Request Related Classes

        /// <summary>
        /// Identifies the paying account. ZipPayAU sets method to "token" and value to the caller's
        /// customer code.
        /// </summary>
        public class AccountIdentifier
        {
            public string method { get; set; }
            public string value { get; set; }
        }

        public partial class ZipOrder
        {
            /// <summary>
            /// Only id and status are read from responses. The id feeds the poll URL and the local
            /// invoice file, and status drives the polling loop.
            /// </summary>
            public int id { get; set; }
            public string status { get; set; }
        }

        public class Customer
        {
            public string id { get; set; }
        }

        public class StaffActor
        {
            public string refCode { get; set; }
        }

        /// <summary>
        /// Wherever ZipPayAU builds one of these, locationId and deviceRefCode both get the same
        /// store code.
        /// </summary>
        public class Originator
        {
            public StaffActor staffActor { get; set; }
            public string locationId { get; set; }
            public string deviceRefCode { get; set; }
        }

        public class Metadata
        {
            public string partner { get; set; }
        }

        public class OrderLine
        {
            public string name { get; set; }
            public string description { get; set; }
            public float amount { get; set; }
            public float quantity { get; set; }
            public string sku { get; set; }
        }

        public class Order
        {
            public float totalAmount { get; set; }
            public float shippingAmount { get; set; }
            public float taxAmount { get; set; }
            public List<OrderLine> items { get; set; }
        }

        /// <summary>
        /// customer is never set, so it serializes as null.
        /// </summary>
        public class OrderWrapper
        {
            public Originator originator { get; set; }
            public Customer customer { get; set; }
            public string refCode { get; set; }
            /// <summary>
            /// These are held as strings, so they serialize as the JSON strings "true" and "false"
            /// rather than as booleans.
            /// </summary>
            public string capture { get; set; }
            public string requiresAck { get; set; }
            public Metadata metadata { get; set; }
            public AccountIdentifier accountIdentifier { get; set; }
            public float payAmount { get; set; }
            public Order order { get; set; }
        }


        public class VoidOrder
        {
            public Originator originator { get; set; }
            public string refCode { get; set; }
        }

        public class OrderLineInfo
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public float Quantity { get; set; }
            public float Rate { get; set; }
        }

        public partial class OrderInfo
        {
            /// <summary>
            /// ApiToken becomes the user name in the Basic authorization header, with an empty
            /// password.
            /// </summary>
            public string ApiToken { get; set; }
            public string CustomerCode { get; set; }
            public string StoreCode { get; set; }
            public string StaffCode { get; set; }
            public string OrderNumber { get; set; }
            public float TotalAmount { get; set; }
            /// <summary>
            /// PayAmount arrives as a string and is parsed with float.Parse, so a non-numeric value
            /// throws before any request is sent. TotalAmount, Freight and Gst arrive already typed
            /// as floats.
            /// </summary>
            public string PayAmount { get; set; }
            public float Freight { get; set; }
            public float Gst { get; set; }
            public List<OrderLineInfo> OrderLines { get; set; }
        }

    #endregion Purchase Request Related Classes

    #region Refund Related Classes
        public class RefundWrapper
        {
            public Originator originator { get; set; }
            public string refCode { get; set; }
            public float refundAmount { get; set; }
        }

            /// <summary>
            /// ZipOrderNumber goes into the refund URL path, RefundInvoiceNumber becomes the
            /// refund's refCode, and RefundAmount is parsed with float.Parse.
            /// </summary>
            public class RefundInfo
            {
                public string ApiToken { get; set; }
                public string StoreCode { get; set; }
                public string StaffCode { get; set; }
                public string ZipOrderNumber { get; set; }
                public string RefundInvoiceNumber { get; set; }
                public string RefundAmount { get; set; }
            }
    #endregion Refund Related Classes
}

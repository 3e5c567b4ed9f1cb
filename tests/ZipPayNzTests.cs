/*
 * Exercises the ZipPayNz client against the fixture's server, sending hand-built JSON strings for
 * purchases, refunds and voids. Purchase and Void splice the shared Credentials fragment into each
 * request, and tests check either the exact returned message or, for voids, fields of the returned
 * order JSON. Several tests save more than one purchase under related invoice numbers to show that
 * lookups pick the exact invoice and the newest order. The class shares the Providers collection
 * fixture, so request counts on the server can include other tests' calls.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

namespace FendaRix.Tests
{
    [Collection("Providers")]
    public class ZipPayNzTests
    {
        /// <summary>
        /// A JSON member list without braces, meant to be concatenated inside an object literal.
        /// </summary>
        private const string Credentials = "\"ApiUserId\":\"client\",\"ApiUserPassword\":\"secret\",\"TerminalId\":\"T1\",\"StaffCode\":\"ST1\"";

        private readonly ProviderFixture _providers;

        public ZipPayNzTests(ProviderFixture providers)
        {
            _providers = providers;
        }

        private static string Purchase(string invoice, string payAmount = "80.00")
        {
            // Every value, Quantity included, is written as a JSON string, and the customer code
            // follows the invoice as "nz-" plus the invoice.
            string order = "{" + Credentials + ",\"CustomerCode\":\"nz-" + invoice + "\",\"OrderNumber\":\"" + invoice + "\",\"PayAmount\":\"" + payAmount
                + "\",\"OrderLines\":[{\"Code\":\"B2\",\"Description\":\"Gadget\",\"Quantity\":\"1\",\"Rate\":\"" + payAmount + "\"}]}";
            // Returns the raw result, including any "Transaction Approved :" prefix, so callers
            // strip it themselves.
            return new ZipPayNz().CreatePurchaseRequest(order, true);
        }

        private static string Void(string invoice)
        {
            return new ZipPayNz().VoidPurchaseRequest("{" + Credentials + ",\"OrderNumber\":\"" + invoice + "\"}", true);
        }

        [Fact]
        public void CreatePurchaseRequestIsApproved()
        {
            Assert.Matches("^Transaction Approved :[0-9a-f]+$", Purchase(ProviderFixture.Run + "NZ1"));
        }

        [Fact]
        public void CreatePurchaseRequestNeverApprovedIsCancelledAndForgotten()
        {
            string invoice = ProviderFixture.Run + "NZ2";
            // The count is taken first because the shared server's total already holds other
            // tests' cancels; only the increase of one is checked.
            int cancels = _providers.Server.Received("POST", "/nz/api/pos/order/cancel").Count;

            string result = Purchase(invoice, "1500.00");

            Assert.Equal("An error has occurred while processing the ZIP payment :Customer did not approve the transaction", result);
            Assert.Equal(cancels + 1, _providers.Server.Received("POST", "/nz/api/pos/order/cancel").Count);
            // After the cancel, the invoice is expected to be unknown to a status lookup.
            Assert.Equal($"An error has occurred while retrieving the ZIP order status :Could not find Zip order for invoice# {invoice}",
                new ZipPayNz().GetPurchaseStatusWithInvoiceNumber("client", "secret", invoice, true));
        }

        [Fact]
        public void CreateRefundRequestIsApproved()
        {
            string invoice = ProviderFixture.Run + "NZ3";
            Purchase(invoice);
            string refund = "{" + Credentials + ",\"RefundInvoiceNumber\":\"CR3\",\"RefundAmount\":\"30\",\"OriginalInvoiceNumber\":\"" + invoice + "\"}";

            Assert.Equal("Refund Approved", new ZipPayNz().CreateRefundRequest(refund, true));
        }

        [Fact]
        public void CreateRefundRequestOfAnUnknownInvoiceFindsNoOrder()
        {
            // No credentials are sent; the expected message concerns only the missing order.
            string result = new ZipPayNz().CreateRefundRequest("{\"RefundAmount\":\"1\",\"OriginalInvoiceNumber\":\"never-saved\"}", true);

            Assert.Equal("An error has occured when processing the refund request : Could not find Zip order for invoice# never-saved", result);
        }

        [Fact]
        public void GetPurchaseStatusWithInvoiceNumberIsApproved()
        {
            string invoice = ProviderFixture.Run + "NZ4";
            Purchase(invoice);

            // The two strings match ApiUserId and ApiUserPassword in Credentials.
            Assert.Equal("Approved", new ZipPayNz().GetPurchaseStatusWithInvoiceNumber("client", "secret", invoice, true));
        }

        [Fact]
        public void VoidPurchaseRequestReturnsTheCancelledOrder()
        {
            string invoice = ProviderFixture.Run + "NZ5";
            Purchase(invoice);

            // Void returns the cancelled order as JSON, read here into a dictionary of its fields.
            var order = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Void(invoice));

            Assert.Equal("Cancelled", order["orderStatus"]);
            Assert.Equal(invoice, order["merchantReference"]);
        }

        [Fact]
        public void AnInvoiceSavedAfterALongerOneIsFoundByItsOwnNumber()
        {
            // With invoice "R12", "R123" is saved first; it begins with "R12", so a prefix match
            // could return it instead of the exact invoice.
            string invoice = ProviderFixture.Run + "12";
            Purchase(invoice + "3");
            Purchase(invoice);

            var order = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Void(invoice));

            Assert.Equal(invoice, order["merchantReference"]);
        }

        [Fact]
        public void VoidPurchaseRequestAfterASecondPurchaseCancelsTheNewerOrder()
        {
            string invoice = ProviderFixture.Run + "NZ6";
            Purchase(invoice);
            // Both purchases share the invoice; the second one's id is kept to show that Void
            // picks the newer order.
            string newer = Purchase(invoice).Substring("Transaction Approved :".Length);

            var order = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Void(invoice));

            Assert.Equal(newer, order["orderId"]);
        }
    }
}

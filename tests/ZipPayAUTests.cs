/*
 * Exercises the ZipPayAU client end to end against the fixture's server: approved and declined
 * purchases, refunds, status lookups and voids, each keyed by an invoice number. Several tests
 * first create an approved purchase through Purchase, then call another client method on the same
 * invoice and compare its returned string with the exact message expected. The class belongs to
 * the Providers collection, so it shares one ProviderFixture with the other classes there and, as
 * xUnit runs a collection, its tests do not run in parallel with theirs.
 */
using System.Web.Script.Serialization;
using Xunit;

namespace FendaRix.Tests
{
    [Collection("Providers")]
    public class ZipPayAUTests
    {
        /// <summary>
        /// Supplies Server, whose Received list lets a test check which request bodies reached a
        /// given path.
        /// </summary>
        private readonly ProviderFixture _providers;

        public ZipPayAUTests(ProviderFixture providers)
        {
            _providers = providers;
        }

        /// <summary>
        /// Creates an approved purchase of 100.00 (the customer's credit covers it) and returns
        /// the provider's purchase id.
        /// </summary>
        private static string Purchase(string invoice, string payAmount = "100.00")
        {
            string result = new ZipPayAU().CreatePurchaseRequest(OrderJson(invoice, payAmount), true);
            // The assertion fails the test before Substring runs, so a declined result never
            // yields a bogus id.
            Assert.StartsWith("Transaction Approved :", result);
            return result.Substring("Transaction Approved :".Length);
        }

        private static string OrderJson(string invoice, string payAmount)
        {
            // TotalAmount and Rate are serialized as numbers while PayAmount keeps the caller's
            // string, and CustomerCode follows the invoice, so invoice "X" is bought by customer
            // "au-X".
            return new JavaScriptSerializer().Serialize(new
            {
                ApiToken = "key",
                CustomerCode = "au-" + invoice,
                StoreCode = "S1",
                StaffCode = "ST1",
                OrderNumber = invoice,
                TotalAmount = float.Parse(payAmount),
                PayAmount = payAmount,
                Freight = 0,
                Gst = 0,
                OrderLines = new[] { new { Code = "A1", Description = "Widget", Quantity = 1, Rate = float.Parse(payAmount) } }
            });
        }

        [Fact]
        public void CreatePurchaseRequestIsApproved()
        {
            // Each test joins ProviderFixture.Run with its own suffix, so no two tests in this
            // class share an invoice number.
            Assert.Matches("^[0-9]+$", Purchase(ProviderFixture.Run + "AU1"));
        }

        [Fact]
        public void CreatePurchaseRequestDeclinedForWantOfCreditIsVoided()
        {
            string invoice = ProviderFixture.Run + "AU2";

            // 1500.00 is more than the 100.00 the customer's credit is said to cover, so the
            // client is expected to report the decline.
            string result = new ZipPayAU().CreatePurchaseRequest(OrderJson(invoice, "1500.00"), true);

            Assert.Equal("An error has occured when creating the purchase request : Customer did not approve the transaction", result);
            // Contains searches every recorded void body, so requests from other tests at that
            // path do not disturb the match on refCode.
            Assert.Contains(_providers.Server.Received("POST", "/v1/purchaserequests/void"), body => body.Contains($"\"refCode\":\"{invoice}\""));
        }

        [Fact]
        public void CreateRefundRequestIsApprovedUpToThePaidAmount()
        {
            string id = Purchase(ProviderFixture.Run + "AU3");
            // The refund of 60 fits inside the 100.00 paid.
            string refund = "{\"ApiToken\":\"key\",\"StoreCode\":\"S1\",\"StaffCode\":\"ST1\",\"ZipOrderNumber\":\"" + id + "\",\"RefundInvoiceNumber\":\"CR1\",\"RefundAmount\":\"60\"}";

            Assert.Equal("Refund Approved", new ZipPayAU().CreateRefundRequest(refund, true));
            // Repeating the same refund would bring the total to 120, above the 100.00 paid, so
            // the server's 400 is expected to come back as the message.
            Assert.Equal("An error has occured when creating the refund request : The remote server returned an error: (400) Bad Request.",
                new ZipPayAU().CreateRefundRequest(refund, true));
        }

        [Fact]
        public void GetPurchaseStatusWithInvoiceNumberFindsTheSavedPurchase()
        {
            string invoice = ProviderFixture.Run + "AU4";
            Purchase(invoice);

            Assert.Equal("approved", new ZipPayAU().GetPurchaseStatusWithInvoiceNumber("key", "S1", invoice, true));
        }

        [Fact]
        public void GetPurchaseStatusAfterADeclinedAttemptFindsTheRetry()
        {
            string invoice = ProviderFixture.Run + "AU6";
            // The declined attempt's result is ignored; the lookup below must then report the
            // later, approved purchase with the same invoice.
            new ZipPayAU().CreatePurchaseRequest(OrderJson(invoice, "1500.00"), true);
            Purchase(invoice);

            Assert.Equal("approved", new ZipPayAU().GetPurchaseStatusWithInvoiceNumber("key", "S1", invoice, true));
        }

        [Fact]
        public void GetPurchaseStatusOfAnInvoiceNeverSavedIsNotFound()
        {
            // The invoice has no Run prefix and no purchase creates it.
            string result = new ZipPayAU().GetPurchaseStatusWithInvoiceNumber("key", "S1", "never-saved", true);

            Assert.Equal("An error has occurred when getting the purchase request status : Purchase request for invoice# never-saved not found", result);
        }

        [Fact]
        public void VoidPurchaseRequestVoidsByInvoiceNumber()
        {
            string invoice = ProviderFixture.Run + "AU5";
            Purchase(invoice);

            Assert.Equal("Purchase request voided successfully", new ZipPayAU().VoidPurchaseRequest("key", "S1", invoice, "ST1", true));
            // Status is read back after the void to show the purchase itself changed state.
            Assert.Equal("voided", new ZipPayAU().GetPurchaseStatusWithInvoiceNumber("key", "S1", invoice, true));
        }
    }
}

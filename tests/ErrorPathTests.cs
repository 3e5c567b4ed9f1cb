using Xunit;

namespace FendaRix.Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void ZipPayAUStatusOfAnInvoiceNeverSavedIsNotFound()
        {
            string result = new ZipPayAU().GetPurchaseStatusWithInvoiceNumber("key", "store", "never-saved", true);

            Assert.Equal("An error has occurred when getting the purchase request status : Purchase request for invoice# never-saved not found", result);
        }

        [Fact]
        public void ZipPayNzRefundOfAnUnknownInvoiceFindsNoOrder()
        {
            string result = new ZipPayNz().CreateRefundRequest("{\"RefundAmount\":\"1\",\"OriginalInvoiceNumber\":\"never-saved\"}", true);

            Assert.Equal("An error has occured when processing the refund request : Could not find Zip order for invoice# never-saved", result);
        }
    }
}

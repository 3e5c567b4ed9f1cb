using System;
using System.Runtime.InteropServices;

namespace FendaRix
{
    /// <summary>
    /// The AU counterpart of IComZipPayNzInterface; DispIds 1 to 4 must stay in step with
    /// existing callers.
    /// </summary>
    [Guid("47387A14-897D-4025-BB45-84AE7419310D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IComZipPayInterface
    {
        [DispId(1)]
        string CreatePurchaseRequest(string orderInfo, bool test);

        [DispId(2)]
        string CreateRefundRequest(string refundInfo, bool test);

        [DispId(3)]
        string GetPurchaseStatusWithInvoiceNumber(string apiKey, string storeCode, string invoiceNumber, bool test);

        /// <summary>
        /// Takes separate arguments here, while the NZ interface takes a JSON payload.
        /// </summary>
        [DispId(4)]
        string VoidPurchaseRequest(string apiKey, string storeCode, string invoiceNumber, string staffCode, bool test);
    }
}

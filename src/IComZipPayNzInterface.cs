/*
 * Declares an IDispatch COM interface for purchase, refund, status and void calls, each with a
 * test flag.
 */
using System;
using System.Runtime.InteropServices;

namespace FendaRix
{
    [Guid("4F7518E5-E673-4985-A4C3-E39B0E21FBD9"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IComZipPayNzInterface
    {
        [DispId(1)]
        string CreatePurchaseRequest(string orderInfo, bool test);

        [DispId(2)]
        string CreateRefundRequest(string refundInfo, bool test);

        /// <summary>
        /// Status lookups take a user ID and password instead of the AU key and store code.
        /// </summary>
        [DispId(3)]
        string GetPurchaseStatusWithInvoiceNumber(string apiUserId, string apiUserPassword, string invoiceNumber, bool test);

        [DispId(4)]
        string VoidPurchaseRequest(string voidInfo, bool test);
    }
}

/*
 * Declares a late-bound COM interface with one method taking credentials, JSON and a test flag.
 */
using System;
using System.Runtime.InteropServices;

namespace FendaRix
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("0C6C5801-5484-4678-90E4-443FF44B0C7B")]
    public interface IComLornerenInterface
    {
        [DispId(1)]
        string ProcessPo(string userName, string password, string json, bool test);
    }
}

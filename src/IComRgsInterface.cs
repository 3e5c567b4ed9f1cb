/*
 * Declares an IDispatch-only COM interface with one four-string method returning a string.
 */
using System;
using System.Runtime.InteropServices;

namespace FendaRix
{
    [Guid("9251028A-8E8E-4EF7-92E4-987012C590BE"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IComRgsInterface
    {
        [DispId(1)]
        string ProcessPo(string ordNum, string dataFolder, string company, string code);
    }
}

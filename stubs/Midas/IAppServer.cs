// Stand-in for Borland's MIDAS COM interface IAppServer, which the Delphi client
// (Kactus) calls on KAcNoved; the real type library can't be had here. Only the
// seven members that KAcNoved implements, as it declares them.
using System;

namespace Midas
{
    public interface IAppServer
    {
        Object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData);

        Object AS_DataRequest(string ProviderName, object Data);

        Object AS_GetProviderNames();

        Object AS_GetParams(string ProviderName, ref object OwnerData);

        Object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
    }
}

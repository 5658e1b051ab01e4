/*
 * Opens an OLE object binary with CfbReader and returns its Ole10Native payload, or null, along
 * with every directory entry and its stream contents.
 */
using System.Collections.Generic;
using System.Linq;

namespace WebSite.Helpers
{
    public static class OleObjectParser
    {
        public static (CfbReader.Ole10NativeData? Ole10Native, List<CfbReader.EntryInfo> Entries) Parse(byte[] oleObjectBin)
        {
            var reader = new CfbReader(oleObjectBin);
            var entries = reader.Entries.ToList();
            var native = reader.TryExtractOle10Native();
            return (native, entries);
        }
    }
}

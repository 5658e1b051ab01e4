using System;

namespace WebSite
{
    internal static partial class MtefFromMetaExtractor
    {
        /// <summary>
        /// A MathType "AppsMFCC" comment: signature(8) ∥ version(2) ∥ total length(4) ∥ chunk length(4) ∥
        /// NUL-terminated vendor name ∥ MTEF data. Returns the MTEF v5 bytes that follow the header.
        /// </summary>
        private static bool TryExtractFromAppsMfccPayload(ReadOnlySpan<byte> payload, out byte[] mtef)
        {
            mtef = null;
            const int head = 8 + 2 + 4 + 4;
            if (payload.Length <= head || !payload.StartsWith(APPsMFCC)) return false;
            uint chunk = ReadU32(payload, 14);
            var data = payload.Slice(head);
            if (chunk > 0 && chunk < data.Length) data = data.Slice(0, (int)chunk);
            int nul = data.IndexOf((byte)0);
            if (nul >= 0 && TryTake(data.Slice(nul + 1), out mtef)) return true;
            return TryFindMtefByHeuristic(data, out mtef);
        }
    }
}

using System;
using System.Collections.Generic;

namespace MobileDeviceManager.Services
{
    /// <summary>Чернови на документи в Telbebex (TelbebexDraftRequest).</summary>
    public static class TelbebexDraftWriter
    {
        /// <summary>
        /// Values of TelbebexDraftRequest.Kind, compared ignoring case: documents with a partner
        /// (Sale, Delivery), a move to DestObjectId (Transfer), and WriteOut.
        /// </summary>
        public static readonly HashSet<string> AllowedKinds = new(StringComparer.OrdinalIgnoreCase)
        {
            "Sale",
            "Delivery",
            "Transfer",
            "WriteOut",
        };
    }
}

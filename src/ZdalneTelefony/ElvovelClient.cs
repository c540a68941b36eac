using System;

namespace ZdalneTelefony
{
    // PLACEHOLDER: replaced by the real client.
    public static class ElvovelClient
    {
        public static Uri ValidateServerUrl(string value) { throw new NotImplementedException(); }
        public static int SyncFleet(Uri server, string password, string json) { throw new NotImplementedException(); }
    }
}

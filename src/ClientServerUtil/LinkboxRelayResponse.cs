/*
 * Serializable holder for a relayed HTTP response's status, content and keys.
 */
using System;

namespace LLEAP.ClientServer.Util
{
    [Serializable]
    internal class LinkboxRelayResponse
    {
        public int httpStatusCode;
        public string httpContent;
        public String keys;
    }
}

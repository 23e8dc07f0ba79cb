/*
 * Serializable holder for a relayed HTTP request's URL, content and keys.
 */
using System;

namespace LLEAP.ClientServer.Util
{
    [Serializable]
    internal class LinkboxRelayRequest
    {
        public String httpUrl;
        public String httpContent;
        public String keys;
    }
}

// Stand-in for the outside LNSReqParam library, which can't be had here. It decodes nothing:
// DecryptParams always throws, so ConnectionDatStringProvider uses connection.dat as it is.
using System;

namespace LNSReqParam
{
    public class clsMain
    {
        public string DecryptParams(string value, string key)
        {
            throw new NotSupportedException("LNSReqParam stand-in: decryption is not available.");
        }
    }
}

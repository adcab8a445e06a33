/*
 * Holds a single public GUID string constant, ProcessDLVRGuid, for use elsewhere.
 */
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;
using System.Security.Cryptography;

namespace Britevex.Post
{
    public class ProcessAdapterClassGuids
    {

        public const string ProcessDLVRGuid = "9711444C-E87A-4cf1-8560-18E6466F5B02";

    }

}

/*
 * Wraps the plugin RPC clients for Tekla, passing Tekla as the CAD program, and turns specific
 * server error codes into typed exceptions. Each HandleServerError override throws for the codes
 * it recognizes and returns false for everything else.
 */
using RalsaRo.RPC.Messages;
using PluginCore.RPC;
using System;
using Tekla.Structures.Dialog;
using static Tekla2019.Upload.ExtendedBinaryUploadClient;
using static Tekla2019.Upload.BoxService;

namespace Tekla2019.Upload
{
    public class TeklaClient : PluginService
    {

        public TeklaClient(string auth, string serviceurl) : base(auth, CADServiceCommandsCADProgramEnum.Tekla, serviceurl)
        {
        }

    }

    public class ExtendedBinaryUploadClient : BinaryUploadClient
    {
        public ExtendedBinaryUploadClient(string serviceUrl) : base(serviceUrl)
        {
        }

        public override bool HandleServerError(string result, string message)
        {
            // Only the exact, case-sensitive result InvalidInput is mapped; the server message
            // becomes the exception message.
            if (result == "InvalidInput")
            {
                throw new InvalidInputException(message);
            }
            return false;
        }
        public class InvalidInputException : ServerException
        {
            public InvalidInputException(string msg) : base("InvalidInput", msg, null, null)
            {
            }
        }
    }
    public class BoxService : BoxCADServiceClient
    {
        public BoxService(string auth, int projectID, string serviceUrl) : base(auth, projectID, PluginCore.RPC.BoxCADServiceCADProgramEnum.Tekla, serviceUrl)
        {

        }

        public override bool HandleServerError(string result, string message)
        {
            // The result field is matched for InvalidUserInput, while the MFA case below is
            // matched on the message text instead.
            if (result == "InvalidUserInput")
            {
                throw new InvalidUserInputException(message);
            }
            if(message == "MfaRequired")
            {
                // The message MfaRequired is passed through, and the exception carries the code
                // MFARequired, spelled with different casing.
                throw new MFARequiredException(message);
            }
            return false;
        }

        public class InvalidUserInputException : ServerException
        {
            public InvalidUserInputException(string msg) : base("InvalidUserInput", msg, null, null)
            {
            }
        }

        public class MFARequiredException : ServerException
        {
            public MFARequiredException(string msg) : base("MFARequired", msg, null, null)
            {
            }
        }

    }

    /// <summary>
    /// Carries only a message, with no server result code, unlike the ServerException subclasses
    /// above.
    /// </summary>
    public class DbeTooLargeException : Exception
    {
        public DbeTooLargeException(string msg) : base(msg)
        {
        }
    }
}

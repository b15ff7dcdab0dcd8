using System;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Services
{
    public partial class RemoteFileTransferSide
    {
        /// <summary>
        /// The transfer window's PC through this admin's server connection: requests go out with
        /// SendFileTransferRequestAsync, and the relayed replies for this PC come in until Dispose.
        /// </summary>
        public RemoteFileTransferSide(AdminService svc, int pcNumber)
            : this(env => svc.SendFileTransferRequestAsync(pcNumber, env))
        {
            Action<int, FileTransferEnvelope> onResponse = (pc, env) =>
            {
                if (pc == pcNumber) HandleDirectResponse(env);
            };
            svc.FileTransferResponseReceived += onResponse;
            _detach = () => svc.FileTransferResponseReceived -= onResponse;
        }
    }
}

/*
 * Contract for one step of the update procedure: it runs against a device with optional
 * cancellation and exposes a status and a name.
 */
using EcoUpdater.Helpers.Enums;

using Belretix.Configuration.DeviceModels;

using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.Interfaces
{
    public interface IStep
    {
        StepStatusEnum Status { get; set; }
        string Name { get; set; }

        Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken));
        bool StopProcedure();
    }
}

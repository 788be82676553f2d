using System.Collections.Concurrent;
using DeviceStandIn;
using EcoUpdater.Common.Enums;
using EcoUpdater.ViewModels;
using I18nResources;
using Xunit;

namespace EcoUpdater.Tests.Jobs
{
    public class ShellTests
    {
        /// <summary>
        /// The shell follows a read: its log names each device found and where, its title is the
        /// base name (SelectDevice resets the mode on activation; the other modes are entered only
        /// through a PasswordBox or held keys), and its indicator lit while
        /// frames went out and came in, then went idle.
        /// </summary>
        [Fact]
        public async Task ShellFollowsAReadOfDevices()
        {
            using var rig = new JobRig(StandInKind.Master);
            var indicator = (TransmissionIndicatorViewModel)rig.Shell.TransmissionIndicator;
            var seen = new ConcurrentBag<TransmissionStatesEnum>();
            indicator.PropertyChanged += (_, e) => seen.Add(e.PropertyName == nameof(indicator.ReceivingState) ? indicator.ReceivingState : indicator.TransmittingState);

            await rig.ReadDevices();

            var log = rig.Shell.Infos.Select(i => i.Message).ToList();
            // On a pty every speed answers: the master is listed at the speed it was first heard.
            var speed = Assert.Single(rig.Devices.DevicesDetectedForSpeed).Key;
            foreach (var name in new[] { "ecoMAXX800R mod A", "ecoMAXX800R panel" })
                Assert.Contains(log, m => m.StartsWith($"{Resources.DeviceFound}: {name}") && m.Contains($"Port: {rig.Cable.EndA} Baudrate: {speed} "));
            Assert.Equal($"EcoUpdater {typeof(ShellViewModel).Assembly.GetName().Version}", rig.Shell.AppTitle);
            Assert.Contains(TransmissionStatesEnum.Sending, seen);
            Assert.Contains(TransmissionStatesEnum.Receiving, seen);
            Assert.True(await JobRig.Until(() => indicator.TransmittingState == TransmissionStatesEnum.SendingIdle && indicator.ReceivingState == TransmissionStatesEnum.ReceivingIdle, 2));
        }
    }
}

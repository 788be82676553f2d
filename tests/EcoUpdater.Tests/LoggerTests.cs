/*
 * Subscribes a collector to a fresh EventAggregator and checks that Logger turns each call into a
 * published InfoModel whose type matches the method called.
 */
using Belretix.Logger;
using Belretix.Logger.Model;
using Caliburn.Micro;
using Xunit;

namespace EcoUpdater.Tests
{
    public class LoggerTests
    {
        private class Collector : IHandle<InfoModel>
        {
            public readonly List<InfoModel> Messages = new List<InfoModel>();

            public void Handle(InfoModel message)
            {
                Messages.Add(message);
            }
        }

        [Fact]
        public void LoggerPublishesInfoModelOfItsType()
        {
            var aggregator = new EventAggregator();
            var collector = new Collector();
            aggregator.Subscribe(collector);
            var logger = new Logger(typeof(LoggerTests), aggregator);

            logger.Error(new Exception("broken"));
            logger.Warn("careful {0}", 1);
            logger.Warn(new Exception("odd"));
            logger.Info("done");

            // Exceptions contribute only their Message, and Warn with arguments publishes the
            // format string unformatted. All four messages must already have arrived, in call
            // order, when this runs.
            Assert.Equal(new[] { "Error:broken", "Warning:careful {0}", "Warning:odd", "Info:done" },
                collector.Messages.Select(m => $"{m.Type}:{m.Message}"));
        }
    }
}

/*
 * Holds a frame with its remaining write attempts and latest write result; SerialCommunication
 * counts attempts down on each send.
 */
using Belretix.TransmissionProtocols;

namespace Belretix.Serial
{
    public class WriteModel
    {
        public int WriteAttempsLeft{ get; set; }
        public IFrame Frame { get; set; }
        public bool WriteSucceeded { get; set; }

        public WriteModel(IFrame frame, int attemps, int interval)
        {
            Frame = frame;
            WriteAttempsLeft = attemps;
        }
    }
}

using System.Diagnostics;

namespace EcoUpdater.Tests.Jobs
{
    /// <summary>
    /// A virtual null-modem cable: socat joins two pseudo-terminals, linked as A and B in a fresh
    /// temporary folder. The app opens one end and the device stand-in the other; the cable
    /// survives either end closing and reopening. Disposing kills socat and removes the folder.
    /// </summary>
    public sealed class VirtualCable : IDisposable
    {
        private readonly Process _socat;

        public VirtualCable()
        {
            Folder = Directory.CreateTempSubdirectory("cable").FullName;
            EndA = Path.Combine(Folder, "A");
            EndB = Path.Combine(Folder, "B");
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={EndA} pty,raw,echo=0,link={EndB}") { UseShellExecute = false });

            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!File.Exists(EndA) || !File.Exists(EndB))
            {
                if (_socat.HasExited || DateTime.UtcNow > deadline)
                {
                    Dispose();
                    throw new InvalidOperationException("socat did not make the cable in " + Folder);
                }
                Thread.Sleep(10);
            }
        }

        public string Folder { get; }

        public string EndA { get; }

        public string EndB { get; }

        public void Dispose()
        {
            if (!_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit();
            }
            _socat.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}

// Stand-in for Caliburn.Micro (not served on this NuGet): only the members EcoUpdater calls.
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Service locator; the bootstrapper points these at its container.
    /// </summary>
    public static class IoC
    {
        public static Func<Type, string, object> GetInstance = (service, key) =>
            throw new InvalidOperationException("IoC is not initialized.");

        public static T Get<T>(string key = null)
        {
            return (T)GetInstance(typeof(T), key);
        }
    }
}

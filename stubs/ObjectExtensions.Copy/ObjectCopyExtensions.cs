// Stand-in for ObjectExtensions.Copy (not served on this NuGet): only the member EcoUpdater calls.
using Force.DeepCloner;

namespace ObjectExtensions.Copy
{
    public static class ObjectCopyExtensions
    {
        /// <summary>
        /// A deep copy of <paramref name="original"/>; null stays null.
        /// </summary>
        public static T Copy<T>(this T original)
        {
            return original.DeepClone();
        }
    }
}

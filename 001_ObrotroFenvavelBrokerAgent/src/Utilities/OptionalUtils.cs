using Obrotro.CloudServices;

namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    public static class OptionalUtils
    {
        /// <summary>
        /// Get the cleared optional object
        /// </summary>
        /// <typeparam name="T">Object type</typeparam>
        /// <returns>The cleared type of Optional</returns>
        public static Optional<T> Empty<T>()
        {
            // The implicit conversion from default(T) is then cleared, so HasValue is false even
            // when T is a value type.
            Optional<T> empty = default(T);
            empty.Clear();
            return empty;
        }
    }
}

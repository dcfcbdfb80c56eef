using System;

namespace Tobii.Ocumen.Common
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Return enum member from a list.
        /// </summary>
        /// <typeparam name="T"> The enum</typeparam>
        /// <param name="src"> The enum member</param>
        /// <returns>T</returns>
        public static T Next<T>(this T src) where T : struct
        {
            // The struct constraint cannot require an enum, so the check is done at run time.
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException($"Argument {typeof(T).FullName} is not an Enum");
            }

            var array = (T[])Enum.GetValues(src.GetType());

            // GetValues sorts by underlying value. With duplicate values, IndexOf finds the first,
            // so the later duplicate is never reached.
            var currentIndex = System.Array.IndexOf<T>(array, src);

            var nextIndex = currentIndex + 1;

            // Wraps from the last member to the first. For example, on Trigger in ColliderType it
            // returns Physical.
            return (array.Length != nextIndex) ? array[nextIndex] : array[0];
        }
    }
} /// namespace Tobii.Ocumen.Common

using System;
using System.Collections.Generic;
using System.Linq;

namespace SimplDeploy.Collections.Generic
{
    public static class EnumerableExtension
    {
        public static T[] ToArr<T>(this IEnumerable<T> source)
        {
            return source as T[] ?? source.ToArray();
        }

        public static void Do<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>
        /// Runs the action on each item until the stop condition is met. With
        /// <paramref name="checkBeforeAction"/> the condition is asked before each item, else after it.
        /// </summary>
        public static void DoUntil<T>(this IEnumerable<T> source, Action<T> action, Func<bool> stopCondition, bool checkBeforeAction)
        {
            foreach (var item in source)
            {
                if (checkBeforeAction && stopCondition()) return;
                action(item);
                if (!checkBeforeAction && stopCondition()) return;
            }
        }
    }
}

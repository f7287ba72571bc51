/*
 * Small extension helpers for sequences, strings and disposables. The two DisposeWith overloads
 * add a disposable to a CompositeDisposable, directly or through a DisposableObject's own set, and
 * return it so the call can end a fluent chain.
 */
using MYLibrary.RX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace MYLibrary.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        public static bool ContainsWithCondition<T>(this IEnumerable<T> source, Func<T, bool> condition)
        {
            return source.Any(condition);
        }

        /// <summary>Sample standard deviation.</summary>
        public static double StandardDeviation(this IEnumerable<double> values)
        {
            return MathNet.Numerics.Statistics.Statistics.StandardDeviation(values);
        }
    }

    public static class StringExtensions
    {
        public static T ToEnum<T>(this string value) where T : struct
        {
            // Enum.Parse is case-sensitive and throws on text that names no member; a numeric
            // string parses even when no member has that value.
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>The integer the text holds, or -1 where it holds none.</summary>
        public static int ToInt32(this string value)
        {
            // Text "-1" and text such as "abc" both give -1, so -1 cannot serve as a real value
            // here.
            return int.TryParse(value, out int result) ? result : -1;
        }
    }

    public static class DisposableExtensions
    {
        public static T DisposeWith<T>(this T disposable, CompositeDisposable disposables) where T : IDisposable
        {
            disposables.Add(disposable);
            return disposable;
        }

        public static T DisposeWith<T>(this T disposable, DisposableObject owner) where T : IDisposable
        {
            return disposable.DisposeWith(owner.Disposables);
        }
    }
}

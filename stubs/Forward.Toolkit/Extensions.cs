// Stand-in for Forward.Toolkit: null-safe helpers the client chains on possibly-null values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Forward.Toolkit.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>Runs the action when the value is not null; returns the value.</summary>
        public static T Do<T>(this T obj, Action<T> action) where T : class
        {
            if (obj != null) action(obj);
            return obj;
        }

        /// <summary>The function's result, or the default when the value is null.</summary>
        public static TResult Return<T, TResult>(this T obj, Func<T, TResult> func, TResult defaultValue = default) where T : class
        {
            return obj != null ? func(obj) : defaultValue;
        }

        /// <summary>The function's result, or null when the value is null.</summary>
        public static TResult With<T, TResult>(this T obj, Func<T, TResult> func) where T : class where TResult : class
        {
            return obj != null ? func(obj) : null;
        }

        /// <summary>The value when it passes the check, else null.</summary>
        public static T If<T>(this T obj, Func<T, bool> predicate) where T : class
        {
            return obj != null && predicate(obj) ? obj : null;
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }

    public static class Property
    {
        /// <summary>Whether the change event names the property the expression reads.</summary>
        public static bool Equals<T>(this PropertyChangedEventArgs e, Expression<Func<T, object>> property)
        {
            return e != null && e.PropertyName == Name(property.Body);
        }

        internal static string Name(Expression body)
        {
            if (body is UnaryExpression unary) body = unary.Operand;
            return ((MemberExpression)body).Member.Name;
        }
    }
}

namespace Forward.Toolkit.Extensions
{
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Reflection;

    public static class IsolatedStorageExtensions
    {
        /// <summary>
        /// The full path of a file in the store. The framework keeps the store's folder in a
        /// non-public property, so it is read by reflection.
        /// </summary>
        public static string GetFullPath(this IsolatedStorageFile store, string fileName)
        {
            var root = (string)typeof(IsolatedStorageFile)
                .GetProperty("RootDirectory", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(store, null);
            return Path.Combine(root, fileName);
        }
    }
}

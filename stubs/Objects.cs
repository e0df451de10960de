// Stand-in for the host program's object tree, helpers and exceptions (AnalogDevices.Csa); the
// real host can't be had, so this holds only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace AnalogDevices.Csa
{
    /// <summary>
    /// Small helpers the plug-ins call on any object or string.
    /// </summary>
    public static class CsaExtensions
    {
        public static void AssertNotNull(this object value, string name, string message = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, message ?? name + " is null.");
            }
        }

        public static void RunIfType<T>(this object value, Action<T> action)
        {
            if (value is T typed)
            {
                action(typed);
            }
        }

        public static void RunIfNotNull<T>(this T value, Action<T> action) where T : class
        {
            if (value != null)
            {
                action(value);
            }
        }

        public static string FormatInvariant(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string FormatCurrent(this string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
}

namespace AnalogDevices.Csa.Objects
{
    /// <summary>
    /// A node of the host's object tree.
    /// </summary>
    public interface IObjectNode
    {
        string Name { get; }

        IObjectNode Parent { get; set; }

        IEnumerable<IObjectNode> Children { get; }
    }

    /// <summary>
    /// A node that holds children; adding one sets its parent and raises CollectionChanged.
    /// </summary>
    public class ObjectNode : IObjectNode, INotifyCollectionChanged
    {
        private readonly List<IObjectNode> children = new List<IObjectNode>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public string Name { get; set; }

        public IObjectNode Parent { get; set; }

        public IEnumerable<IObjectNode> Children => children;

        public void AddChild(IObjectNode child)
        {
            child.Parent = this;
            children.Add(child);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, child));
        }
    }

    public static class ObjectNodeExtensions
    {
        public static T FirstParentOfType<T>(this IObjectNode node) where T : class
        {
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is T found)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The names from the root down to the node, as the host's view shows a path.
        /// </summary>
        public static string Path(this IObjectNode node)
        {
            var names = new List<string>();
            for (var current = node; current != null; current = current.Parent)
            {
                names.Insert(0, current.Name);
            }

            return string.Join("/", names);
        }
    }
}

namespace AnalogDevices.Csa.Exceptions
{
    /// <summary>
    /// An exception that carries typed arguments.
    /// </summary>
    public class Exception<TArgs> : Exception
    {
        public Exception(TArgs args)
            : this(args, args?.ToString())
        {
        }

        public Exception(TArgs args, string message)
            : base(message)
        {
        }
    }

    public class AssertExceptionArgs<T>
    {
        public AssertExceptionArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public override string ToString() => "Assertion failed: {0} is {1}.".FormatInvariant(typeof(T).Name, Value);
    }

    public class ResolveExceptionArgs
    {
        public override string ToString() => "Could not resolve.";
    }
}

// Stand-in for the vvvv host's resource providers (VL.Lib.Basics.Resources): a provider hands out handles to its resource.
using System;
using System.Collections.Concurrent;
using VL.Core;

namespace VL.Lib.Basics.Resources
{
    public interface IResourceHandle<out T> : IDisposable
    {
        T Resource { get; }
    }

    public interface IResourceProvider<out T>
    {
        IResourceHandle<T> GetHandle();
    }

    public static class ResourceProvider
    {
        static readonly ConcurrentDictionary<Type, object> pool = new();

        public static IResourceProvider<T> NewPooledPerApp<T>(NodeContext nodeContext, Func<T> factory) => new Provider<T>(() => (T)pool.GetOrAdd(typeof(T), _ => factory()));

        public static IResourceProvider<TOut> Bind<T, TOut>(this IResourceProvider<T> provider, Func<T, TOut> selector) => new Provider<TOut>(() => selector(provider.GetHandle().Resource));

        class Provider<T>(Func<T> factory) : IResourceProvider<T>
        {
            public IResourceHandle<T> GetHandle() => new Handle<T>(factory());
        }

        record Handle<T>(T Resource) : IResourceHandle<T>
        {
            /// <summary>
            /// Does nothing here, whereas in vvvv disposing a pooled handle releases its share of
            /// the resource.
            /// </summary>
            public void Dispose() { }
        }
    }
}

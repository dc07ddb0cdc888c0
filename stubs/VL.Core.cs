// Stand-in for the vvvv host's API (VL.Core): node context, service factory, and the assembly initializer it runs on load.
using System;
using System.Collections.Generic;
using System.Reflection;
using VL.Core.CompilerServices;

namespace VL.Core
{
    /// <summary>
    /// Empty here, unlike vvvv's NodeContext, which carries the node's path.
    /// </summary>
    public class NodeContext
    {
    }

    public interface IVLFactory
    {
        bool HasService<TNodeContext, TService>();
        void RegisterService<TNodeContext, TService>(Func<TNodeContext, TService> serviceFactory);
    }

    public class VLFactory : IVLFactory
    {
        readonly Dictionary<(Type, Type), Delegate> services = new();

        public bool HasService<TNodeContext, TService>() => services.ContainsKey((typeof(TNodeContext), typeof(TService)));

        public void RegisterService<TNodeContext, TService>(Func<TNodeContext, TService> serviceFactory) => services.Add((typeof(TNodeContext), typeof(TService)), serviceFactory);

        public void Load(Assembly assembly)
        {
            foreach (var attribute in assembly.GetCustomAttributes<AssemblyInitializerAttribute>())
                ((IAssemblyInitializer)Activator.CreateInstance(attribute.InitializerType)).Init(this);
        }
    }
}

namespace VL.Core.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyInitializerAttribute(Type initializerType) : Attribute
    {
        public Type InitializerType { get; } = initializerType;
    }

    public interface IAssemblyInitializer
    {
        void Init(IVLFactory factory);
    }

    public abstract class AssemblyInitializer<T> : IAssemblyInitializer where T : AssemblyInitializer<T>
    {
        protected abstract void RegisterServices(IVLFactory factory);

        void IAssemblyInitializer.Init(IVLFactory factory) => RegisterServices(factory);
    }
}

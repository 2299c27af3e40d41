/*
 * Builds, at run time, a subclass of the runtime's AssemblyLoadContext whose Load and
 * LoadUnmanagedDll overrides forward to this proxy's own virtual methods. A class compiled against
 * .NET 4.8, such as EntrywayLoadContext, can then take part in load-context resolution by
 * overriding ordinary virtual methods. The constructor reflects every needed member first, then
 * emits the subclass, creates one instance of it, and binds the public wrappers to that instance.
 * Runtime callbacks travel from the emitted override to a stored delegate and then to the
 * most-derived override here. Outgoing calls travel from the wrapper delegate through
 * MethodInfo.Invoke on the emitted instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace JetBrains.Launcher.Msil;

/// <summary>
/// Adapter for AssemblyLoadContext API accessible from .NET 4.8, calling a copy of API defined in .NET Core 3.1.
///
/// The implementation below is based on classic lack of indirection of .NET: "Any problem in Software Development
/// can be solved with exception of too many levels of indirection". So each call is accompanied with its own delegate.
/// </summary>
internal class AssemblyLoadContextProxy
{
  /// <summary>
  /// Each delegate closes over the single emitted load-context instance and a reflected MethodInfo.
  /// Exceptions thrown by the runtime method therefore reach callers wrapped in
  /// TargetInvocationException.
  /// </summary>
  private readonly Func<IDisposable> myEnterContextualReflection;
  private readonly Func<AssemblyName, Assembly> myLoadFromAssemblyName;
  private readonly Func<string, Assembly> myLoadFromAssemblyPath;
  private readonly Func<string, IntPtr> myLoadUnmanagedDllFromPath;


  public AssemblyLoadContextProxy(string name, bool isCollectible = false)
  {
    // Looked up in the core library with throwOnError set to true. On a runtime without load
    // contexts, construction fails here before anything is emitted.
    var loadContextType = typeof(Assembly).Assembly.GetType("System.Runtime.Loader.AssemblyLoadContext", true)!;
    // The (string, bool) constructor is the one the emitted constructor chains to, passing the
    // name and isCollectible.
    var remoteConstructor = loadContextType.GetConstructor([typeof(string), typeof(bool)]) ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.ctor.");
    var remoteEnterContextualReflection = loadContextType.GetMethod("EnterContextualReflection", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
                     ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.EnterContextualReflection.");
    var remoteLoadFromAssemblyName = loadContextType.GetMethod("LoadFromAssemblyName", BindingFlags.Instance | BindingFlags.Public, null, [typeof(AssemblyName)], null)
                     ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.LoadFromAssemblyName.");
    var remoteLoadFromAssemblyPath = loadContextType.GetMethod("LoadFromAssemblyPath", BindingFlags.Instance | BindingFlags.Public, null, [typeof(string)], null)
                     ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.LoadFromAssemblyPath.");
    // LoadUnmanagedDllFromPath is not public on the runtime type, so the lookup uses NonPublic.
    // The proxy exposes it only as a protected member.
    var remoteLoadUnmanagedDllFromPath = loadContextType.GetMethod("LoadUnmanagedDllFromPath", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(string)], null)
                    ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.LoadUnmanagedDllFromPath.");

    // These are the two virtual hooks that the runtime calls on a load context. The emitted type
    // overrides exactly these two, matched by their reflected signatures.
    var virtualLoad = loadContextType.GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(AssemblyName)], null)
                          ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.Load.");
    var virtualLoadUnmanagedDll = loadContextType.GetMethod("LoadUnmanagedDll", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(string)], null)
                                      ?? throw new InvalidOperationException("Cannot find AssemblyLoadContext.LoadUnmanagedDll.");

    // Creating a delegate from a virtual instance method binds to the most-derived override.
    // EntrywayLoadContext's Load therefore runs, even though the delegate is created here in the
    // base constructor before the derived constructor body has set the derived fields.
    Func<AssemblyName, Assembly> virtualLoadDelegate = Load;
    Func<string, IntPtr> virtualLoadUnmanagedDllDelegate = LoadUnmanagedDll;

    // `public override Assembly Load(AssemblyName assemblyName) => virtualLoadDelegate(assemblyName);`
    var assemblyName = new AssemblyName("DynamicAssemblyLoadContext");
    // RunAndCollect lets the dynamic assembly holding the generated subclass be unloaded once
    // nothing references it.
    var builder = ((AssemblyBuilder)(typeof(AssemblyBuilder).GetMethod("DefineDynamicAssembly", BindingFlags.Static | BindingFlags.Public, null,
                                     [typeof(AssemblyName), typeof(AssemblyBuilderAccess)], null)
                                     ?? throw new InvalidOperationException("Cannot find AssemblyBuilder.DefineDynamicAssembly."))
                                 .Invoke(null, [assemblyName, AssemblyBuilderAccess.RunAndCollect]))
            .DefineDynamicModule(assemblyName.Name)
            .DefineType("DynamicAssemblyLoadContext", TypeAttributes.Public, loadContextType);

    var loadDelegateField = builder.DefineField("myLoad", virtualLoadDelegate.GetType(), FieldAttributes.Private | FieldAttributes.InitOnly);
    var loadUnmanagedDllDelegateField = builder.DefineField("myLoadUnmanagedDll", virtualLoadUnmanagedDllDelegate.GetType(), FieldAttributes.Private | FieldAttributes.InitOnly);
    // The emitted constructor takes the base constructor's two arguments plus the two delegates.
    // It stores the delegates in read-only private fields so that the overrides can reach this
    // proxy.
    var altConstructor = builder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string), typeof(bool), virtualLoadDelegate.GetType(), virtualLoadUnmanagedDllDelegate.GetType()]);
    var altCtorIL = altConstructor.GetILGenerator();
    altCtorIL.Emit(OpCodes.Ldarg_0);
    altCtorIL.Emit(OpCodes.Ldarg_1);
    altCtorIL.Emit(OpCodes.Ldarg_2);
    altCtorIL.Emit(OpCodes.Call, remoteConstructor);
    altCtorIL.Emit(OpCodes.Ldarg_0);
    altCtorIL.Emit(OpCodes.Ldarg_3);
    altCtorIL.Emit(OpCodes.Stfld, loadDelegateField);
    altCtorIL.Emit(OpCodes.Ldarg_0);
    // IL has short opcodes only for arguments 0 to 3, so the fifth argument (the unmanaged-load
    // delegate) needs Ldarg_S with index 4.
    altCtorIL.Emit(OpCodes.Ldarg_S, (byte)4);
    altCtorIL.Emit(OpCodes.Stfld, loadUnmanagedDllDelegateField);
    altCtorIL.Emit(OpCodes.Ret);

    // The override copies the base method's return and parameter types and is declared protected
    // virtual. DefineMethodOverride explicitly ties it to the base slot.
    var altLoad = builder.DefineMethod(virtualLoad.Name, MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                    CallingConventions.HasThis, virtualLoad.ReturnType, virtualLoad.GetParameters().Select(pi => pi.ParameterType).ToArray());
    builder.DefineMethodOverride(altLoad, virtualLoad);
    var altLoadIL = altLoad.GetILGenerator();
    altLoadIL.Emit(OpCodes.Ldarg_0);
    altLoadIL.Emit(OpCodes.Ldfld, loadDelegateField);
    altLoadIL.Emit(OpCodes.Ldarg_1);
    // The tail. prefix must be followed directly by the call and then by ret, which is the order
    // emitted here. The stored delegate's result becomes the override's result unchanged.
    altLoadIL.Emit(OpCodes.Tailcall);
    altLoadIL.Emit(OpCodes.Callvirt, virtualLoadDelegate.GetType().GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public) ?? throw new InvalidOperationException("Cannot find delegate invoke."));
    altLoadIL.Emit(OpCodes.Ret);

    var altLoadUd = builder.DefineMethod(virtualLoadUnmanagedDll.Name, MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig,
      CallingConventions.HasThis, virtualLoadUnmanagedDll.ReturnType, virtualLoadUnmanagedDll.GetParameters().Select(pi => pi.ParameterType).ToArray());
    builder.DefineMethodOverride(altLoadUd, virtualLoadUnmanagedDll);
    var altLoadUdIL = altLoadUd.GetILGenerator();
    altLoadUdIL.Emit(OpCodes.Ldarg_0);
    altLoadUdIL.Emit(OpCodes.Ldfld, loadUnmanagedDllDelegateField);
    altLoadUdIL.Emit(OpCodes.Ldarg_1);
    altLoadUdIL.Emit(OpCodes.Tailcall);
    altLoadUdIL.Emit(OpCodes.Callvirt, virtualLoadUnmanagedDllDelegate.GetType().GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public) ?? throw new InvalidOperationException("Cannot find delegate invoke."));
    altLoadUdIL.Emit(OpCodes.Ret);

    // CreateType finalizes the emitted type. The four arguments match the emitted constructor
    // exactly: name, isCollectible, then the two delegates.
    var proxyObject = Activator.CreateInstance(builder.CreateType(), name, isCollectible, virtualLoadDelegate, virtualLoadUnmanagedDllDelegate);
    myEnterContextualReflection = () => (IDisposable)remoteEnterContextualReflection.Invoke(proxyObject, null);
    myLoadFromAssemblyName = an => (Assembly)remoteLoadFromAssemblyName.Invoke(proxyObject, [an]);
    myLoadFromAssemblyPath = path => (Assembly)remoteLoadFromAssemblyPath.Invoke(proxyObject, [path]);
    myLoadUnmanagedDllFromPath = path => (IntPtr)remoteLoadUnmanagedDllFromPath.Invoke(proxyObject, [path]);
  }


  public IDisposable EnterContextualReflection() => myEnterContextualReflection();

  public Assembly LoadFromAssemblyName(AssemblyName assemblyName) => myLoadFromAssemblyName(assemblyName);

  public Assembly LoadFromAssemblyPath(string assemblyPath) => myLoadFromAssemblyPath(assemblyPath);

  /// <summary>
  /// Protected, so that only subclasses can load a native library after resolving its path
  /// themselves.
  /// </summary>
  protected IntPtr LoadUnmanagedDllFromPath(string unmanagedDllPath) => myLoadUnmanagedDllFromPath(unmanagedDllPath);


  /// <summary>
  /// These defaults report that nothing was resolved (null or IntPtr.Zero) for a proxy whose
  /// subclass does not override them.
  /// </summary>
  protected virtual Assembly Load(AssemblyName assemblyName) => null;

  protected virtual IntPtr LoadUnmanagedDll(string unmanagedDllName) => IntPtr.Zero;
}

using System.Drawing;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace MineVan.Tests;

/// <summary>
/// Stands in for the two Windows desktop framework types that the launcher's track events read
/// (DeviceUtils.GetPrimaryScreenDpi / GetPrimaryScreenSize: WinForms Screen, WPF SystemParameters).
/// The test process runs without the desktop framework (Linux has none), and a missing assembly
/// fails those methods before their own catch; the real packs' assemblies don't load on Linux.
/// Only asked for when the framework's own assembly can't be found. Here there is no screen:
/// Screen.PrimaryScreen is null.
/// </summary>
internal static class KRWindowsDesktopStandIn
{
    [ModuleInitializer]
    internal static void Init()
    {
        AssemblyLoadContext.Default.Resolving += (_, name) => name.Name switch
        {
            "System.Windows.Forms" => Define(name.Name, "System.Windows.Forms.Screen", ("PrimaryScreen", null, true), ("Bounds", typeof(Rectangle), false)),
            "PresentationFramework" => Define(name.Name, "System.Windows.SystemParameters", ("PrimaryScreenWidth", typeof(double), true)),
            _ => null,
        };
    }

    /// <summary>
    /// A class with getters that return the default of their type (a null type means the class itself).
    /// </summary>
    private static Assembly Define(string assemblyName, string typeName, params (string Name, Type? Type, bool IsStatic)[] properties)
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(assemblyName), typeof(object).Assembly);
        var type = assembly.DefineDynamicModule(assemblyName).DefineType(typeName, TypeAttributes.Public);
        foreach (var (name, propertyType, isStatic) in properties)
        {
            var returnType = propertyType ?? type;
            var getter = type.DefineMethod("get_" + name, MethodAttributes.Public | MethodAttributes.SpecialName | (isStatic ? MethodAttributes.Static : 0), returnType, Type.EmptyTypes);
            var il = getter.GetILGenerator();
            var value = il.DeclareLocal(returnType);
            il.Emit(OpCodes.Ldloc, value);
            il.Emit(OpCodes.Ret);
            type.DefineProperty(name, PropertyAttributes.None, returnType, Type.EmptyTypes).SetGetMethod(getter);
        }
        type.CreateType();
        using var image = new MemoryStream();
        assembly.Save(image);
        image.Position = 0;
        return AssemblyLoadContext.Default.LoadFromStream(image);
    }
}

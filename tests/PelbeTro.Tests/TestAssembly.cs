using System.Reflection;
using System.Runtime.CompilerServices;

// The program keeps its settings in one Preferences file and in static state (Appsetting, the
// server addresses), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelbeTro.Tests;

internal static class TestAssembly
{
    /// <summary>
    /// On Linux the Windows runtime behind the OneCore voices can't start; the program's own
    /// fallback catches that, but CsWinRT's module object would later fail in its finalizer and end
    /// the test host. An inert module object, set once before any test, keeps the failure inside
    /// the code's try.
    /// </summary>
    [ModuleInitializer]
    internal static void DisarmWinRtModule()
    {
        var type = Type.GetType("WinRT.WinRTModule, WinRT.Runtime", true)!;
        var field = type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!;
        if (field.GetValue(null) != null) return;
        var module = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(module);
        field.SetValue(null, module);
    }
}

/*
 * Values are fixed at 0 and 1, so GlobalInstance is the default.
 */
namespace Microsoft.Maui.Controls;

/// <summary>依赖获取方式：全局单例或新实例。</summary>
public enum DependencyFetchTarget
{
    GlobalInstance = 0,
    NewInstance = 1,
}

/*
 * Lists background motif names with None first, so an unset motif defaults to None.
 */
namespace PelbeTro.Core.Story;

/// <summary>场景母题枚举；名字沿用旧 <c>scene_kind</c> 以保持主进程与画师的一一对应。</summary>
public enum SceneMotif
{
    None,
    Starfield,
    Horizon,
    Blueprint,
    Circuit,
    Halftone,
    Scanlines,
    Candles,
    Pixels,
    Notebook,
    Medical,
    Orbits,
    Tape,
    Dots,
    Rays,
    Grid,
}

/*
 * The groups canvas presets are sorted into, from drawing to cinema.
 */
namespace AppAnimation2d.Core;

public enum CanvasPresetGroup { Drawing, Social, Video, Cinema, Light }

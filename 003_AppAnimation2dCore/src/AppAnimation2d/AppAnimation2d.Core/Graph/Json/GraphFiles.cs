/*
 * Immutable records describe a serialized animation graph. Only the node and edge arrays are
 * required. Every other section defaults to null, so code reading a loaded file must treat a
 * missing section as null rather than as an empty array. Sections such as effects, guides and
 * backdrops point at nodes through int fields rather than object references.
 */
namespace AppAnimation2d.Core;

/// <summary>
/// Both a single Camera and a Cameras array can be present, and each defaults to null
/// independently.
/// </summary>
internal sealed record GraphFile(
    /// <summary>全ノードの並び。</summary>
    GraphNodeFile[] Nodes,
    /// <summary>辺の配列。</summary>
    GraphEdgeFile[] Edges,
    /// <summary>単一カメラ。</summary>
    CameraFile? Camera = null,
    /// <summary>カメラ複数。</summary>
    CameraFile[]? Cameras = null,
    /// <summary>カット割り。</summary>
    CameraCutFile[]? Cuts = null,
    /// <summary>ガイド描像。</summary>
    GuideFile[]? Guides = null,
    /// <summary>パッド。</summary>
    PadFile[]? Pads = null,
    /// <summary>バックドロップ。</summary>
    BackdropFile[]? Backdrops = null,
    /// <summary>ベンド描像。</summary>
    BendFile[]? Bends = null,
    /// <summary>エフェクト。</summary>
    EffectFile[]? Effects = null,
    /// <summary>アタッチ関係。</summary>
    AttachFile[]? Attaches = null,
    /// <summary>群プッシュ。</summary>
    GroupPushFile[]? Pushes = null,
    /// <summary>オーケストレータ。</summary>
    OrchestratorFile[]? Orchestrators = null,
    /// <summary>キャラクターリンク。</summary>
    CharacterLinkFile[]? Characters = null);

/// <summary>ノードのエフェクト。</summary>
internal sealed record EffectFile(
    /// <summary>対象ノードのインデックス。</summary>
    int Node,
    /// <summary>基本設定。</summary>
    Nodes.EffectSettings Settings,
    /// <summary>キーフレーム。</summary>
    EffectKeyFile[]? Keys = null);

/// <summary>
/// A key pairs an int frame with full settings; Curve stays null when omitted.
/// </summary>
internal sealed record EffectKeyFile(
    /// <summary>フレーム位置。</summary>
    int Frame,
    /// <summary>その時点における設定。</summary>
    Nodes.EffectSettings Settings,
    /// <summary>補間曲線の名前 (省略可)。</summary>
    string? Curve = null);

/// <summary>
/// Guide data is stored under its own Perspective file type, keyed by the int Node.
/// </summary>
internal sealed record GuideFile(
    /// <summary>対象ノードのインデックス。</summary>
    int Node,
    /// <summary>ガイドの描像。</summary>
    Perspective.PerspectiveFile Guide);

/// <summary>
/// Position and size are local to the Scope node; Color packs ARGB as 0xAARRGGBB, so 0xFF336699 is
/// opaque.
/// </summary>
internal sealed record BackdropFile(
    /// <summary>親スコープのノード。</summary>
    int Scope,
    /// <summary>スコープ内ローカル座標 X。</summary>
    float X,
    /// <summary>同 Y。</summary>
    float Y,
    /// <summary>同 幅。</summary>
    float Width,
    /// <summary>同 高さ。</summary>
    float Height,
    /// <summary>ARGB パック。</summary>
    uint Color,
    /// <summary>見出し。</summary>
    string Title,
    /// <summary>本文。</summary>
    string Note);

namespace AppAnimation2d.Core.Nodes;

/// <summary>El tipo de un nodo. Contiguo desde 0: el evaluador indexa sus procesadores por él.</summary>
public enum NodeKind : byte
{
    Drawing,
    Peg,
    Deformer,
    Group,
    Effect,
    Mask,
    Guide,
    Attach,
    Composite,
    Camera,
    Display,
    SavedGraph,
    Raster,
    Backdrop,

    // Los nombres con que la App llama a los mismos nodos.
    Orchestrator = Composite,
    Attachment = Attach,
    Controller = Peg,
    Image = Raster,
    Layer = Drawing,
    LayerRef = Drawing,
    Node = Drawing,
    Drawable = Peg,
    Puppet = Peg,
    Transformation = Deformer,
    Weight = Attach,
    Expression = Composite,
}

/// <summary>Las banderas de un nodo; se guardan en un byte.</summary>
[Flags]
public enum NodeFlags : byte
{
    None = 0,
    Visible = 1 << 0,
    Patch = 1 << 1,
    Disabled = 1 << 2,
    Collapsed = 1 << 3,
    Inverted = 1 << 4,
    Folded = 1 << 5,
    Placed = 1 << 6,
    Locked = 1 << 7,

    /// <summary>El archivo llama así a <see cref="Placed"/>: el nodo tiene posición propia.</summary>
    Positioned = Placed,
    Bypassed = Disabled,
    InvertMatte = Inverted,

    // Los nombres con que la App maneja el ojo del nodo: todos encienden y apagan Visible.
    Mute = Visible,
    Hidden = Visible,
    Off = Visible,
}

/// <summary>Lo que la red guarda de cada nodo, junto a su tipo.</summary>
public struct NodeData
{
    public bool Alive;
    public int Parent;
    public int Generation;
    public NodeKind Kind;
    public NodeFlags Flags;
    public uint Color;
    public int Payload;
    public float X;
    public float Y;
}

/// <summary>El valor que un nodo produce: un dibujo, una lista de dibujos, una transformación, un efecto.</summary>
public struct NodeValue
{
    public object? Data;
}

/// <summary>Qué cambió en la red (<see cref="NodeChange"/>).</summary>
public enum NodeChangeKind
{
    NodeAdded,
    Removed,
    Connected,
    Disconnected,
    Reordered,
    Renamed,
    Recolored,
    Moved,
    FlagsChanged,
    StateChanged,
    Resurfaced,
    Restored,
    TopologyChanged,
    OutputPinFilled,
    MotionChanged,
    Parented,
    BecameGroup,
    NodesRemoved,

    Added = NodeAdded,
}

/// <summary>La respuesta a un intento de conexión.</summary>
public enum ConnectResult
{
    Ok,
    /// <summary>El puerto de entrada ya tiene una fuente.</summary>
    Occupied,
    /// <summary>Esa conexión ya existe.</summary>
    Duplicate,
    /// <summary>Un nodo no se conecta consigo mismo, ni a un nodo que no vive o a un puerto que no tiene.</summary>
    Invalid,
    /// <summary>Los tipos de los puertos no se aceptan.</summary>
    Incompatible,
    /// <summary>La conexión cerraría un ciclo.</summary>
    Cycle,
    /// <summary>Los dos puertos son de salida, o los dos de entrada.</summary>
    SameDirection,

    Allowed = Ok,
    Compatible = Ok,
    Done = Ok,
    /// <summary>Los nombres con que la App dice que la conexión reemplaza a la que ocupa la entrada.</summary>
    ReplacesInput = Occupied,
    Replaced = Occupied,
}

/// <summary>Qué lleva un puerto.</summary>
public enum PortType
{
    Any,
    Image,
    Transform,
    Guide,
    Path,
}

/// <summary>En qué lado del nodo se dibuja un puerto.</summary>
public enum PortSide
{
    Edge,
    Top,
    Bottom,
}

/// <summary>Cuán juntos se dibujan los nodos.</summary>
public enum NodeDensity
{
    Compact,
    Normal,
    Wide,

    Spacious = Wide,
}

/// <summary>El tema de la red: el de la App, claro u oscuro.</summary>
public enum GraphTheme
{
    Auto,
    Light,
    Dark,
}

/// <summary>Una sugerencia de conexión: crear un nodo nuevo o usar uno que ya está.</summary>
public enum SuggestionKind
{
    CreateNode,
    ConnectExisting,

    NewNode = CreateNode,
    ExistingNode = ConnectExisting,
}

/// <summary>El orden en que un orquestador reparte sus capas en cascada.</summary>
public enum CascadeOrder
{
    Stack,
    Reverse,
    Random,
    LeftToRight,

    Shuffle = Random,
}

/// <summary>Lo que calcula el valor de un tipo de nodo.</summary>
public interface INodeProcessor
{
    /// <summary>Si el valor cambia con el tiempo aunque sus entradas no cambien.</summary>
    bool IsTimeVarying { get; }

    /// <returns><c>false</c> si el valor no cambió.</returns>
    bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value);
}

/// <summary>Un procesador que necesita saber a qué puerto llegó cada entrada, y de qué nodo.</summary>
public interface IPortAwareProcessor : INodeProcessor
{
    bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports,
                 ReadOnlySpan<NodeId> sources, ref NodeValue value);
}

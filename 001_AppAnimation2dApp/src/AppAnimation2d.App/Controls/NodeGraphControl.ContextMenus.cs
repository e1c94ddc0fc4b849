using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Controls;

public sealed partial class NodeGraphControl : Control
{
    /// <summary>Cuelga un nodo nuevo justo de este cable (el que estabas arrastrando al hueco en blanco):
    /// si sale del puerto de salida, del lado izquierdo del nuevo; si entra en un puerto, del derecho.
    /// Se intenta conectarlo al extremo que falta con el primer hueco que encaje; si no encaja en ninguno,
    /// el nodo se queda suelto —no se borra nada de lo hecho—.</summary>
    private MenuItem NewItem(PendingCable cable, NodeKind kind, Point world)
    {
        var item = new MenuItem { Header = $"{Loc.T("node.menu.create")} {KindName(kind)}" };
        item.Click += (_, _) => {
            var project = Project;
            if (project is null) { return; }
            // A cable from an output port hangs the new node by its left edge at the pointer, so
            // its inputs face the cable. A cable into a port makes the node end at the pointer
            // instead. With the pointer at X 500, the node starts at 500 or ends at 500.
            var x = (float)(cable.FromOutput ? world.X : world.X - NodeLayout.NodeWidth);
            // Centred vertically on the pointer.
            var y = (float)world.Y - NodeLayout.NodeHeight / 2;
            // Creating the node, every connection attempt and the selection change form a single
            // undo step.
            using (project.History.Group())
            {
                var created = project.AddNode(kind, NodeNames.NewName(kind), x, y);
                if (!created.IsNone) { ConnectNewNode(project, cable, created); }
                SelectOnly(created);
            }
            InvalidateVisual();
        };
        return item;
    }

    /// <summary>Prueba a cablearlo por cada uno de sus huecos libres; el historial ya recoge todo el grupo.</summary>
    private static void ConnectNewNode(AnimationProject project, PendingCable cable, NodeId created)
    {
        var kind = project.Graph.KindOf(created);
        // The ports to try are on the side facing the cable: the new node's inputs when the cable
        // comes from an output, its outputs otherwise.
        var slots = cable.FromOutput ? NodePorts.Inputs(kind).Length : NodePorts.Outputs(kind).Length;
        for (var slot = 0; slot < slots; slot++)
        {
            var result = cable.FromOutput
                ? project.ConnectNodes(cable.Node, cable.Port, created, slot)
                : project.ConnectNodes(created, slot, cable.Node, cable.Port);
            // The first slot that accepts the connection wins. Later slots are not tried.
            if (result == ConnectResult.Done) { return; }
        }
    }

    /// <summary>Nombre legible de un tipo de nodo.</summary>
    private static string KindName(NodeKind kind) => Loc.T("node.kind." + kind.ToString().ToLowerInvariant());

    /// <summary>Nombre del puerto por índice. La máscara da pista de qué canal es cada uno (su contenido / su tapado);
    /// el dibujo, de qué es el de guía;
    /// el resto reutilizan los nombres genéricos de entrada y salida de su tipo.</summary>
    private static string PortName(NodeKind kind, int port, bool output) => (kind, output, port) switch
    {
        (NodeKind.Drawing, false, 1) => Loc.T("node.port.drawing.guide"),
        (NodeKind.Mask, false, 0) => Loc.T("node.port.mask.content"),
        (NodeKind.Mask, false, 1) => Loc.T("node.port.mask.matte"),
        _ => Loc.T($"node.port.{kind.ToString().ToLowerInvariant()}.{(output ? "out" : "in")}"),
    };

    private IBrush MiniBack => _brushes.MiniBack;
    private IPen MiniBorder => _brushes.HintBorder;
    private IBrush MiniNode => _brushes.MiniNode;
    private IBrush MiniPicked => _brushes.MiniPicked;
    private IPen MiniView => _brushes.MiniView;

    /// <summary>La esquina inferior derecha del lienzo, donde se pinta el localizador.</summary>
    private Rect MiniBox =>
        new(Bounds.Width - MiniWidth - MiniMargin, Bounds.Height - MiniHeight - MiniMargin, MiniWidth, MiniHeight);

    /// <summary>La escala y el desplazamiento con los que el localizador sitúa el grafo entero dentro de su caja;
    /// nulo si todo cabe ya en pantalla (no hay por dónde mirarse).</summary>
    private (Rect bounds, double scale, Point origin)? MiniMapping()
    {
        var shown = ShownNodes();
        // With fewer than two visible nodes there is no locator.
        if (shown.Count < 2) { return null; }
        var bounds = NodeRect(shown[0]);
        foreach (var id in shown) { bounds = bounds.Union(NodeRect(id)); }
        // A margin of 60 world units, so nodes at the edge do not touch the box border.
        bounds = bounds.Inflate(60);
        // Si el grafo entero ya cabe en el lienzo no hay nada que mirar, y pintarlo sólo distraería.
        var view = new Rect(ToWorld(default), ToWorld(new Point(Bounds.Width, Bounds.Height)));
        if (view.Contains(bounds)) { return null; }
        var box = MiniBox;
        // The smaller ratio keeps the whole graph inside the box. A 200x120 box and a 1000x300
        // graph give 0.2 and 0.4, so 0.2 is used. The graph is drawn 200x60, and the centring
        // below shifts it down (120-60)/2 = 30.
        var scale = System.Math.Min(box.Width / bounds.Width, box.Height / bounds.Height);
        // Centrado en la caja, que el grafo no suele llenarla del todo.
        var origin = new Point(box.X + (box.Width - bounds.Width * scale) / 2,
            box.Y + (box.Height - bounds.Height * scale) / 2);
        return (bounds, scale, origin);
    }

    /// <summary>
    /// World to locator: subtract the graph's corner, scale, then add the centred origin.
    /// </summary>
    private Point ToMini((Rect bounds, double scale, Point origin) m, Point world) =>
        new(m.origin.X + (world.X - m.bounds.X) * m.scale, m.origin.Y + (world.Y - m.bounds.Y) * m.scale);

    /// <summary>Pinta el localizador: el grafo a escala y encima un recuadro con lo que el lienzo está enseñando,
    /// de modo que se ve de un vistazo cuánto hay fuera de pantalla y hacia dónde.</summary>
    private void DrawMinimap(DrawingContext context)
    {
        // The mapping is recomputed on every paint, so the locator follows pan, zoom and node
        // moves without any cached state.
        if (MiniMapping() is not { } m) { return; }
        context.DrawRectangle(MiniBack, MiniBorder, MiniBox, 8, 8);
        foreach (var id in ShownNodes())
        {
            var rect = NodeRect(id);
            context.FillRectangle(_selected.Contains(id) ? MiniPicked : MiniNode,
                new Rect(ToMini(m, rect.TopLeft), ToMini(m, rect.BottomRight)));
        }
        // Lo que se ve ahora mismo: el rectángulo de pantalla llevado a coordenadas del grafo y de ahí
        // al localizador. Clipado a él: si miras a lo lejos, el recuadro se sale y sólo se pinta
        // lo que cae dentro.
        var view = new Rect(ToMini(m, ToWorld(default)), ToMini(m, ToWorld(new Point(Bounds.Width, Bounds.Height))));
        using (context.PushClip(MiniBox)) { context.DrawRectangle(null, MiniView, view); }
    }

    /// <summary>El localizador está encima del lienzo y se puede coger: un clic en él centra la vista donde
    /// cae, y arrastrando va guiando. Devuelve si ha sido él quien se ha quedado el puntero, para que
    /// el clic no penetre al lienzo de debajo ni la pulsación se reinterprete como un arrastre de la cámara.</summary>
    private bool TryMinimapPress(PointerPressedEventArgs e)
    {
        // Only a left press inside the box counts, and only while the locator is actually drawn.
        // Otherwise the press goes to the canvas even if it lands in that corner.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || !MiniBox.Contains(_pointer) || MiniMapping() is null) { return false; }
        _miniDrag = true;
        // Capturing the pointer keeps the drag steering the view after it leaves the box.
        e.Pointer.Capture(this);
        CenterFromMinimap();
        return true;
    }

    /// <summary>Pone en el centro de la vista el punto del grafo que hay bajo el puntero, sin cambiar
    /// el zoom.</summary>
    private void CenterFromMinimap()
    {
        if (MiniMapping() is not { } m) { return; }
        // Inverse of ToMini: from locator coordinates back to world coordinates.
        var world = new Point(m.bounds.X + (_pointer.X - m.origin.X) / m.scale,
            m.bounds.Y + (_pointer.Y - m.origin.Y) / m.scale);
        // The pan is chosen so that world * zoom + pan lands on the centre. With width 800, world
        // X 100 and zoom 2, pan X is 400 - 200 = 200.
        _pan = new Point(Bounds.Width / 2 - world.X * _zoom, Bounds.Height / 2 - world.Y * _zoom);
        InvalidateVisual();
    }

    /// <summary>De fuera hacia dentro, con nombre: primero el grafo de siempre ("raíz"), siempre presente
    /// aunque no estés en ningún grupo, luego los grupos que rodean al tuyo y al final el grupo en el
    /// que estás.</summary>
    public List<(NodeId id, string name)> ScopeChain()
    {
        var chain = new List<(NodeId, string)>();
        var project = Project;
        if (project is not null)
        {
            // Del grupo en el que estás hacia fuera; al final se le da la vuelta a la lista.
            for (var id = _scope; !id.IsNone && project.Graph.IsAlive(id); id = project.Graph.ParentOf(id))
            {
                chain.Add((id, project.Graph.NameOf(id)));
            }
        }
        // The root goes in last and the reverse puts it first.
        chain.Add((NodeId.None, Loc.T("node.scope.root")));
        chain.Reverse();
        return chain;
    }

    /// <summary>Salta a un nivel concreto del camino (o a la raíz con <see cref="NodeId.None"/>),
    /// para no tener que salir grupo a grupo hasta llegar.</summary>
    public void GoToScope(NodeId group)
    {
        if (group == _scope) { return; }
        if (group.IsNone)
        {
            // Steps out one level at a time. Stopping when ExitScope fails avoids looping forever.
            while (!_scope.IsNone && ExitScope()) { }
            return;
        }
        EnterScope(group);
    }

    /// <summary>El grupo visible más profundo cuya caja contiene el punto, sin contar los que se arrastran
    /// ni los que cuelgan de ellos; nada si no hay ninguno.</summary>
    private NodeId FrameUnder(AnimationProject project, Point world, IReadOnlyCollection<NodeId> dragged)
    {
        var best = NodeId.None;
        var bestDepth = -1;
        foreach (var id in ShownNodes())
        {
            if (project.Graph.KindOf(id) != NodeKind.Group || FrameWorld(id) is not { } frame
                || !frame.Contains(world) || dragged.Any(d => d == id || project.Graph.IsAncestor(d, id))) { continue; }
            var depth = Depth(id);
            // Strictly greater: the deepest frame wins among nested ones, and at equal depth the
            // first found in ShownNodes is kept.
            if (depth <= bestDepth) { continue; }
            best = id;
            bestDepth = depth;
        }
        return best;
    }

    /// <summary>Suelta la selección dentro del grupo bajo el puntero; si no hay ninguno debajo, o ya
    /// estaban todos dentro, no hace nada.</summary>
    private void DropIntoFrame(AnimationProject project)
    {
        // Selected ids may refer to deleted nodes, so those are dropped first.
        var ids = _selected.Where(project.Graph.IsAlive).ToList();
        if (ids.Count == 0) { return; }
        var target = FrameUnder(project, ToWorld(_pointer), ids);
        if (target.IsNone || ids.All(id => project.Graph.ParentOf(id) == target)) { return; }
        // Si no se puede meter, se avisa en vez de fallar callado.
        if (!project.MoveToGroup(ids, target)) { Flash(Loc.T("node.group.toodeep")); }
    }

    /// <summary>Saca la selección del grupo en el que está (al grupo de encima o al grafo de siempre);
    /// los que ya están en el grafo de siempre se quedan como están.</summary>
    private void TakeOutOfGroup()
    {
        var project = Project;
        if (project is null) { return; }
        // Only nodes that are inside some group are moved.
        var ids = _selected.Where(id => project.Graph.IsAlive(id) && !project.Graph.ParentOf(id).IsNone).ToList();
        if (ids.Count == 0) { return; }
        // El padre del grupo en el que está el primero: ahí van todos.
        project.MoveToGroup(ids, project.Graph.ParentOf(project.Graph.ParentOf(ids[0])));
        InvalidateVisual();
    }

    /// <summary>Un aviso breve que desaparece solo; durante ese tiempo cualquier pintado lo mantiene.</summary>
    private void Flash(string text)
    {
        _flash = text;
        _flashUntil = DateTime.UtcNow + FlashTime;
        InvalidateVisual();
        // A repaint shortly after expiry makes the notice vanish even if nothing else triggers a
        // paint. DrawFlash checks the time itself.
        DispatcherTimer.RunOnce(InvalidateVisual, FlashTime + TimeSpan.FromMilliseconds(30));
    }

    /// <summary>El aviso, centrado arriba sobre el lienzo.</summary>
    private void DrawFlash(DrawingContext context)
    {
        if (_flash is null || DateTime.UtcNow > _flashUntil) { return; }
        var text = new FormattedText(_flash, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            HintFont, 12.5, HintText) { MaxTextWidth = 420 };
        var box = new Rect((Bounds.Width - text.Width) / 2 - MiniMargin, 64, text.Width + 24, text.Height + MiniMargin);
        context.DrawRectangle(HintBack, HintBorder, box, 8, 8);
        context.DrawText(text, new Point(box.X + MiniMargin, box.Y + 6));
    }

    /// <summary>"Sacar del grupo" cuando hay algo que sacar; nada si el nodo ya está fuera de todo.</summary>
    private MenuItem? TakeOutItem(AnimationProject project, NodeId id) =>
        project.Graph.ParentOf(id).IsNone ? null : Action(Loc.T("node.ctx.takeout"), null, TakeOutOfGroup);

    /// <summary>Si la pulsación derecha ha sido un clic sin arrastre, abre el menú contextual: el de la
    /// selección sobre un nodo, o el de añadir/pegar/encuadrar sobre el hueco en blanco.</summary>
    private bool TryShowNodeMenu(PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Right
            || Distance(_pointer, _rightPress) > 5 || Project is not { } project) { return false; }
        // A group's header takes precedence over any node under the pointer.
        var frame = FrameHeaderAt(_pointer);
        var target = frame.IsNone ? NodeAt(_pointer) : frame;
        // A right click on an unselected node selects only it, so the menu acts on that node. On
        // an already selected node the multiple selection is kept.
        if (!target.IsNone && !_selected.Contains(target)) { SelectOnly(target); }
        var items = target.IsNone
            ? (BackdropAt(_pointer) is { } boxBelow ? BackdropItems(boxBelow) : BackgroundItems())
            : NodeItems(project, target);
        new ContextMenu { ItemsSource = items }.Open(this);
        return true;
    }

    private List<Control> NodeItems(AnimationProject project, NodeId id)
    {
        var kind = project.Graph.KindOf(id);
        // These nodes get no duplicate, copy, cut or group entries, and their delete entry is
        // shown disabled rather than removed.
        var composite = id == project.CompositeNode || id == project.DisplayNode;
        var items = new List<Control>
        {
            Title(NodeNames.Of(project, id) + " · " + NodeNames.KindLabel(project, id)),
            Action(Loc.T("node.ctx.rename"), "F2", () => ShowRenameBox(id)),
            ColorMenu(project),
            Action(Loc.T("node.ctx.options"), kind == NodeKind.Group ? null : "Enter", () => NodeActivated?.Invoke(id)),
            WhatIsMenu(kind),
            new Separator(),
        };
        if (kind is NodeKind.Drawing or NodeKind.Image or NodeKind.Group or NodeKind.Composite or NodeKind.Camera)
        {
            items.Add(Action(Loc.T(project.IsNodeOn(id) ? "node.ctx.hide" : "node.ctx.show"), null,
                () => ToggleVisible(project, id)));
        }
        if (project.CanBypass(id))
        {
            items.Add(Action(Loc.T(project.IsBypassed(id) ? "node.ctx.unbypass" : "node.ctx.bypass"), "B",
                ToggleBypassSelected));
        }
        if (AttachMenu(project, id) is { } attach) { items.Add(attach); }
        if (OrchestrateItem(project, id) is { } orchestrate) { items.Add(orchestrate); }
        if (AttachHangingItem(project, id) is { } attachHanging) { items.Add(attachHanging); }
        if (kind == NodeKind.Group) { AddGroupItems(items, project, id); }
        if (!composite)
        {
            items.Add(Action(Loc.T("node.ctx.duplicate"), "Ctrl+D", DuplicateSelection));
            items.Add(Action(Loc.T("node.ctx.copy"), "Ctrl+C", CopySelection));
            items.Add(Action(Loc.T("node.ctx.cut"), "Ctrl+X", CutSelection));
            items.Add(Action(Loc.T("node.ctx.group"), "Ctrl+G", GroupSelection));
            if (TakeOutItem(project, id) is { } takeOut) { items.Add(takeOut); }
        }
        items.Add(Action(Loc.T("node.ctx.disconnect"), "D", DisconnectSelected));
        items.Add(new Separator());
        items.Add(Action(Loc.T(kind == NodeKind.Group ? "node.ctx.delete.group" : "node.ctx.delete"), "Supr", DeleteSelection, !composite));
        return items;
    }

    /// <summary>Lo que sólo tiene un grupo: plegarlo o desplegarlo, entrar en él o deshacerlo.</summary>
    private void AddGroupItems(List<Control> items, AnimationProject project, NodeId group)
    {
        var collapsed = project.Graph.HasFlag(group, NodeFlags.Collapsed);
        items.Add(Action(Loc.T(collapsed ? "node.ctx.expand" : "node.ctx.collapse"), null,
            () => project.SetGroupCollapsed(group, !collapsed)));
        items.Add(Action(Loc.T("node.ctx.enter"), "Enter", () => EnterScope(group)));
        items.Add(Action(Loc.T("node.ctx.ungroup"), "Ctrl+Shift+G", UngroupSelection));
    }

    /// <summary>Lo que se ofrece con el hueco en blanco: añadir, pegar lo copiado, agrupar la selección,
    /// ordenar, encuadrar, la densidad, los cables y, dentro de un grupo, salir de él.</summary>
    private List<Control> BackgroundItems()
    {
        var items = new List<Control>
        {
            new MenuItem
            {
                Header = Loc.T("node.ctx.add"),
                ItemsSource = AddMenuItems(),
            },
            new Separator(),
        };
        // Paste entries appear only when something has been copied.
        if (HasClip) { items.Add(Action(Loc.T("node.ctx.paste"), "Ctrl+V", PasteNodes)); }
        if (HasClip) { items.Add(Action(Loc.T("node.ctx.paste.wired"), "Ctrl+Shift+V", () => PasteNodes(true))); }
        if (_selected.Count > 0) { items.Add(Action(Loc.T("node.ctx.group"), "Ctrl+G", GroupSelection)); }
        items.Add(Action(Loc.T("node.ctx.arrange"), "Shift+A", ArrangeAll));
        items.Add(Action(Loc.T("node.ctx.fit"), "F", FitToView));
        items.Add(new MenuItem { Header = Loc.T("node.ctx.density"), ItemsSource = DensityItems() });
        items.Add(CableMenu());
        if (!_scope.IsNone) { items.Add(Action(Loc.T("node.ctx.exit"), null, () => ExitScope())); }
        return items;
    }

    /// <summary>El color asignable a la selección: por cada entrada de la paleta del inspector, un círculo
    /// del color (o, para "sin color", uno vacío con borde).</summary>
    private MenuItem ColorMenu(AnimationProject project)
    {
        var items = new List<Control>();
        // Index -1 is the "no colour" entry with value 0. The palette proper starts at 0.
        for (var i = -1; i < InspectorViewModel.Palette.Length; i++)
        {
            var argb = i < 0 ? 0u : InspectorViewModel.Palette[i];
            var dot = new Ellipse
            {
                Width = BoxSize, Height = BoxSize,
                Fill = argb == 0 ? Brushes.Transparent : new SolidColorBrush(Color.FromUInt32(argb)),
                Stroke = Brushes.Gray,
                StrokeThickness = argb == 0 ? 1 : 0,
            };
            var item = new MenuItem { Header = Loc.T(i < 0 ? "node.ctx.color.none" : InspectorViewModel.PaletteNames[i]), Icon = dot };
            item.Click += (_, _) => Recolor(project, argb);
            items.Add(item);
        }
        return new MenuItem { Header = Loc.T("inspector.color"), ItemsSource = items };
    }

    private void Recolor(AnimationProject project, uint argb)
    {
        // Recolouring the whole selection is one undo step.
        using (project.History.Group())
        {
            foreach (var id in _selected) { project.SetNodeColor(id, argb); }
        }
        InvalidateVisual();
    }

    private void ToggleVisible(AnimationProject project, NodeId id)
    {
        // Un grupo se enciende y se apaga por su propio método.
        if (project.Graph.KindOf(id) == NodeKind.Group)
        {
            // The group's current Hidden flag is passed as the new visible state, which flips it:
            // a hidden group becomes visible and vice versa.
            project.SetGroupVisible(id, !project.Graph.HasFlag(id, NodeFlags.Hidden));
            return;
        }
        project.SetNodeFlag(id, NodeFlags.Hidden, !project.IsNodeOn(id));
    }

    private void ToggleBypassSelected()
    {
        var project = Project;
        if (project is null) { return; }
        // If any bypassable node is still active, all are bypassed. The bypass is removed only
        // when every bypassable one is already bypassed.
        var enable = _selected.Any(id => project.CanBypass(id) && !project.IsBypassed(id));
        using (project.History.Group())
        {
            foreach (var id in _selected) { project.SetBypass(id, enable); }
        }
        InvalidateVisual();
    }

    /// <summary>Un ítem con gesto de teclado a la derecha (si lo hay); al pulsarlo ejecuta la acción
    /// y repinta el lienzo.</summary>
    private MenuItem Action(string text, string? gesture, Action run, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = gesture is null ? text : WithGesture(text, gesture),
            IsEnabled = enabled,
        };
        // Every menu action repaints afterwards, so the actions themselves need not.
        item.Click += (_, _) => { run(); InvalidateVisual(); };
        return item;
    }

    /// <summary>El texto del ítem y su gesto a la derecha, en un panel de dos columnas; el gesto,
    /// algo más apagado.</summary>
    private static Control WithGesture(string text, string gesture)
    {
        var hint = new TextBlock
        {
            Text = LocalGesture(gesture), Margin = new(24, 0, 0, 0), Opacity = IdleCableAlpha,
        };
        Grid.SetColumn(hint, 1);
        return new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            MinWidth = 200,
            Children =
            {
                new TextBlock { Text = text },
                hint,
            },
        };
    }

    /// <summary>Lleva una línea de teclas parecida («Ctrl+D», «Supr», «Shift+G») al idioma de la aplicación.</summary>
    private static string LocalGesture(string gesture) => gesture
        .Replace("Supr", Loc.T("key.delete"))
        .Replace("Shift", Loc.T("key.shift"))
        .Replace("Enter", Loc.T("key.enter"));
}

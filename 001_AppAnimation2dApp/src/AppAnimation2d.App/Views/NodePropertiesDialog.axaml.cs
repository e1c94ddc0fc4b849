/*
 * Shows one node's properties in a separate window. The second constructor creates an
 * InspectorViewModel for the given node, binds it and makes it the body's data context. It also
 * subscribes the inspector's Refresh to the project's Changed and StructureChanged events so the
 * window tracks edits. When a node removal leaves the inspector with no node, the window closes
 * itself. On close it removes those subscriptions and unbinds the inspector.
 */
using System;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Views;

/// <summary>
/// 节点属性 Dialog（7.14.6）：节点仍选中、画布仍可操作，与属性面板完全相同、实时更新；关闭即放下。
/// </summary>
public sealed partial class NodePropertiesDialog : Window
{
	private readonly InspectorViewModel _inspector;
	private readonly AnimationProject _project;

	/// <summary>
	/// This constructor leaves _project and _inspector null, which is why the handlers below check
	/// for null.
	/// </summary>
	public NodePropertiesDialog()
	{
		InitializeComponent();
	}

	public NodePropertiesDialog(MainViewModel main, NodeId node)
		: this()
	{
		_project = main.Project;
		_inspector = new InspectorViewModel(main);
		_inspector.Inspect(node);
		_inspector.Bind();
		Body.DataContext = _inspector;
		_project.Changed += _inspector.Refresh;
		_project.StructureChanged += _inspector.Refresh;
		_project.Graph.Changed += OnGraphChanged;
	}

	// 目标节点被删除 → 关闭，与面板在"被删"面前自己变"无选中"是同一件事
	private void OnGraphChanged(NodeChange change)
	{
		// A removal of other nodes leaves HasNode true, so only losing the inspected node closes
		// the window.
		if (change.Kind == NodeChangeKind.NodesRemoved && _inspector is not null && !_inspector.HasNode)
		{
			Close();
		}
	}

	protected override void OnClosing(WindowClosingEventArgs e)
	{
		Focus(NavigationMethod.Unspecified);
		base.OnClosing(e);
	}

	protected override void OnClosed(EventArgs e)
	{
		// Undoes every subscription and the Bind made in the constructor, so the project keeps no
		// reference to a closed dialog.
		if (_project is not null && _inspector is not null)
		{
			_project.Changed -= _inspector.Refresh;
			_project.StructureChanged -= _inspector.Refresh;
			_project.Graph.Changed -= OnGraphChanged;
			_inspector.Unbind();
		}

		base.OnClosed(e);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Key == Key.Escape)
		{
			Close();
		}
	}

	private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}

/*
 * Hosts the designer surface for one action's layout: a fixed-size ScrollPanel root
 * (m_currentNode) sits inside the window's "preview_panel" gadget, and the edited gadgets are
 * children of that root. Mouse handlers hooked on the panel work as a sequence: MouseDown selects
 * a gadget, MouseOver moves or resizes it while the button is held, and MouseUp reports the
 * change. RenderGizmos draws the selection outline and records the eight handle rectangles in
 * m_anchors, which the mouse handlers hit-test afterwards. Set loads an action's layout, and
 * BuildToAction writes it back into an XmlDocument, caching the written element per action in
 * m_actionNodeMap. PreviewLayout saves a temporary copy to disk and opens it in a separate window.
 * Most members expect m_currentNode to exist, so New or Set must run before the save, edit and
 * gizmo calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Core.CoreOS.FileAPI;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Definitions;
using EvdaRenStudio.DnD.Gadgets;
using EvdaRenStudio.FileAPI;
using EvdaRenStudio.Graphics;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Layout;
using EvdaRenStudio.GUI.Styles;
using EvdaRenStudio.Plugins;
using EvdaRenStudio.TextEditor;
using GUILayout = EvdaRenStudio.GUI.GUILayout;

namespace DnDMaker;

internal class EditDisplayArea
{
    private readonly DnDMakerModule               m_module;
    /// <summary>
    /// Cache directory for the temporary layout files PreviewLayout writes; it is created on
    /// demand.
    /// </summary>
    private const    string                       EDITOR_CACHE_DIR = "${dndmaker_cache_directory}/temp";
    private          DnD.DnDAction                m_action;
    /// <summary>
    /// Backing field for SelectedGadget; null only until the first root exists.
    /// </summary>
    private          GUIBase                      m_selectedGadget;
    /// <summary>
    /// Handle under the pointer, set on mouse down or hover; E_NONE means a held drag moves the
    /// selected gadget instead of resizing it.
    /// </summary>
    private          eResizeFlags                 m_resizeAnchors;
    /// <summary>
    /// True between MouseDown and MouseUp; switches MouseOver from hover feedback to dragging.
    /// </summary>
    private          bool                         m_clicked;
    /// <summary>
    /// The window's "preview_panel" gadget; it carries the mouse and render hooks and is the parent
    /// of each root node.
    /// </summary>
    private readonly GUIBase                      m_panel;
    /// <summary>
    /// Root ScrollPanel of the layout being edited; New, ClearLayout and Set replace it rather than
    /// reuse it.
    /// </summary>
    private          GUIBase                      m_currentNode;
    /// <summary>
    /// XML element last written for each action, so a re-save removes the old element and Set can
    /// rebuild the layout from it without loading by name.
    /// </summary>
    private readonly IDictionary<DnD.DnDAction, XmlElement> m_actionNodeMap = new Dictionary<DnD.DnDAction, XmlElement>();
    private          string                       m_currentCursor;
    /// <summary>
    /// Id of the cursor currently pushed on the window manager; -1 means none is pushed.
    /// </summary>
    private          int                          m_cursorId = -1;
    public bool HasUnsavedChanges { get; set; }
    public WeakEventStruct<ActionAdded> OnActionAdded = new ();
    public WeakEventStruct<GadgetSelected> OnGadgetSelected = new ();
    public WeakEventStruct<GadgetDeselected> OnGadgetDeselected = new ();
    public WeakEventStruct<GadgetChanged> OnGadgetUpdated = new ();
    public WeakEventStruct<GadgetAdded> OnGadgetAdded = new ();
    private readonly IEditDisplaySettings        m_settings = new EditDisplaySettings();
    /// <summary>
    /// Hit rectangles of the selection handles, indexed by AnchorArray and rewritten on every
    /// RenderGizmos call, so they describe the last drawn frame.
    /// </summary>
    private readonly rect[]                      m_anchors = new rect[ 8 ];
    /// <summary>
    /// Pointer position of the last processed drag step; MouseOver measures each move from here, so
    /// drags apply incremental deltas.
    /// </summary>
    private readonly point                       m_click = new point();
    
    /// <summary>
    /// Hooks the panel's render and mouse events once; no layout exists until New or Set is called.
    /// </summary>
    public EditDisplayArea( DnDMakerModule _module, Window _window )
    {
        m_module = _module;
        m_panel = _window.FindGadget( "preview_panel", true );
        m_panel.OnPostRender.DoEveryTime( RenderGizmos );
        m_panel.OnMouseUp.DoEveryTime( MouseUp );
        m_panel.OnMouseDown.DoEveryTime( MouseDown );
        m_panel.OnMouseOver.DoEveryTime( MouseOver );
    }

    /// <summary>
    /// Raised by ClearLayout with the current action, which stays the same while its gadgets are
    /// discarded.
    /// </summary>
    public WeakEventStruct<ActionChanged> OnLayoutCleared = new ();

    /// <summary>
    /// Assigning null selects the root instead, so after Reset or RemoveSelectedGadget the root is
    /// the selection; every assignment asks the root to redraw so the gizmos follow.
    /// </summary>
    private GUIBase SelectedGadget
    {
        get => m_selectedGadget;
        set
        {
            m_selectedGadget = value ?? m_currentNode;
            m_currentNode.RequireRender = true;
        }
    }

    /// <summary>
    /// NewLayout assigns m_currentNode before the setter runs, which the setter needs because it
    /// redraws the root; the new action gets the localised default name and listeners hear about it
    /// last.
    /// </summary>
    public DnD.DnDAction New( int _width, int _height )
    {
        if ( m_currentNode != null ) Reset();
        m_action = new DnD.DnDAction( Language.GetString( "GMLVisualMaker_NewAction" ) );
        SelectedGadget = NewLayout( _width, _height );
        AddNodeToDesigner();
        if ( OnActionAdded.HasListeners ) OnActionAdded.Throw( m_action );
        return m_action;
    }

    public void ClearLayout()
    {
        // The size is read before Reset destroys the root; the cast truncates, e.g. a width of
        // 250.7 becomes 250.
        var width = (int)m_currentNode.Width.value;
        var height = (int)m_currentNode.Height.value;
        Reset();
        m_currentNode = NewLayout( width, height );
        AddNodeToDesigner();
        SelectedGadget = m_currentNode;
        if ( OnLayoutCleared.HasListeners ) OnLayoutCleared.Throw( m_action );
    }

    public void Set( DnD.DnDAction _action )
    {
        // Setting the action already being edited keeps the current gadgets and any unsaved edits.
        if ( m_action == _action ) return;
        if ( m_currentNode != null ) Reset();
        // Every load starts from a 250 x 150 root; ResizeNode later applies the saved layout's
        // size.
        m_currentNode = NewLayout( 250, 150 );
        SelectedGadget = m_currentNode;
        m_action = _action;
        if ( !string.IsNullOrEmpty( _action.LayoutName ) )
        {
            try
            {
                // A cached element from an earlier save takes priority over the layout registered
                // under the action's name; its first child is the saved root gadget.
                if ( m_actionNodeMap.TryGetValue( _action, out var layout ) )
                {
                    var gadget = m_module.Ide.WindowManager.CreateGadget( layout.FirstChild as XmlElement );
                    if ( gadget == null )
                    {
                        m_module.ShowPopUp( "GMLVisualMaker_NoActionLayout" );
                        // Either failure leaves the empty root attached and returns before mouse
                        // events are disabled and HasUnsavedChanges is reset.
                        AddNodeToDesigner();
                        return;
                    }
                    if ( gadget is not GUIBase g )
                    {
                        m_module.ShowPopUp( "GMLVisualMaker_NoActionLayout" );
                        AddNodeToDesigner();
                        return;
                    }
                    ResizeNode( g.Width.value, g.Height.value );
                    // A saved root panel that wraps several gadgets hands them to the new root.
                    if ( g is IDnDGadgetBase ) m_currentNode.AddChildGadget( g );
                    else foreach ( var child in g.ChildGadgets.ToList() ) m_currentNode.AddChildGadget( child );
                }
                else
                {
                    // With no cached element the layout is built from its registered name and
                    // immediately saved into the module's document, which fills m_actionNodeMap so
                    // the next Set of this action takes the cached path.
                    var gadgets = m_module.Ide.WindowManager.CreateLayout( _action.LayoutName );
                    if ( gadgets != null && gadgets.Any() )
                    {
                        if ( gadgets[0] is GUIBase g )
                        {
                            ResizeNode( g.Width.value, g.Height.value );
                            if ( g is IDnDGadgetBase ) m_currentNode.AddChildGadget( g );
                            else foreach ( var child in g.ChildGadgets.ToList() ) m_currentNode.AddChildGadget( child );
                            BuildToAction( m_module.LayoutDocument );
                        }
                    }
                }
                // Only direct children of the root are announced; gadgets nested inside stack
                // panels are not raised separately.
                foreach ( var gadget in m_currentNode.ChildGadgets.OfType<IDnDGadgetBase>().ToList() )
                {
                    if ( OnGadgetAdded.HasListeners ) OnGadgetAdded.Throw( gadget );
                }
            }
            catch ( Exception e )
            {
                // Any failure while building replaces the root with an empty 250 x 150 one, while
                // m_action still becomes the new action.
                Log.WriteLine( eLog.error, "DnD Maker: edit action failed ->" + e.Message );
                m_module.ShowPopUp( "GMLVisualMaker_NoActionLayout" );
                SelectedGadget = NewLayout( 250, 150 );
            }
        }
        // Loaded gadgets are made to ignore mouse input so clicks reach the handlers hooked on
        // m_panel.
        DisableMouseEvents( m_currentNode );
        HasUnsavedChanges = false;
        AddNodeToDesigner();
    }

    public void Select( IDnDGadgetBase _gadget )
    {
        // A gadget that is not a GUIBase, or null, selects the root through the setter.
        SelectedGadget = _gadget as GUIBase;
        m_panel.RequireRender = true;
    }

    /// <summary>
    /// Detaches and destroys the root with all its gadgets and clears drag state; callers create a
    /// new root right after, since m_currentNode still refers to the destroyed one.
    /// </summary>
    private void Reset()
    {
        m_currentNode.RemoveFromParent();
        m_currentNode.Destroy();
        SelectedGadget = null;
        m_clicked = false;
        m_click.x = 0;
        m_click.y = 0;
        // Discards the old handle rectangles so hit tests do not use positions from the destroyed
        // layout.
        for ( int i = 0; i < m_anchors.Length; i++ )
            m_anchors[i] = new rect();
        m_resizeAnchors = eResizeFlags.E_NONE;
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Assigns m_currentNode as a side effect and returns it; the root sits 50 px in from the
    /// panel's top-left corner and ignores mouse events itself.
    /// </summary>
    private GUIBase NewLayout( int _width, int _height ) =>
        m_currentNode = new ScrollPanel
        {
            StyleName = "dndmaker_editarea",
            HandleMouseEvents = false,
            Width     = new( _width,  eGUIAlignmentMode.PIXEL, true ),
            Height    = new( _height, eGUIAlignmentMode.PIXEL, true ),
            Left      = new( 50, eGUIAlignmentMode.PIXEL ),
            Top       = new( 50, eGUIAlignmentMode.PIXEL ),
        };

    /// <summary>
    /// The minimum size is set equal to the size, so the root keeps at least the loaded layout's
    /// dimensions.
    /// </summary>
    private void ResizeNode( float _width, float _height )
    {
        m_currentNode.Width  = new GUIAlignmentInput( _width,  eGUIAlignmentMode.PIXEL, true );
        m_currentNode.Height = new GUIAlignmentInput( _height, eGUIAlignmentMode.PIXEL, true );
        m_currentNode.MinWidth = new GUIAlignmentInput( _width,  eGUIAlignmentMode.PIXEL, true );
        m_currentNode.MinHeight = new GUIAlignmentInput( _height, eGUIAlignmentMode.PIXEL, true );
    }

    /// <summary>
    /// Each call adds a further handler to these events, so it runs once per new root; adding the
    /// root to the panel makes it visible.
    /// </summary>
    private void AddNodeToDesigner()
    {
        m_currentNode.OnWillAcceptDragGadget.DoEveryTime( WillAcceptDrag );
        m_currentNode.OnGadgetDropped.DoEveryTime( GadgetDropped );
        m_currentNode.OnPreviewDropTarget.DoEveryTime( PreviewDropTarget );
        m_panel.AddChildGadget( m_currentNode );
    }

    /// <summary>
    /// Does nothing without an action. A name is generated once as "dnd-action-" plus a new GUID
    /// and stored on the action, so later saves replace the same layout.
    /// </summary>
    public void BuildToAction( XmlDocument _document )
    {
        if ( m_action == null ) return;
        var layout_name = string.IsNullOrEmpty( m_action.LayoutName ) ? "dnd-action-" + Guid.NewGuid() : m_action.LayoutName;
        m_action.LayoutName = layout_name;
        SaveLayoutToDocument( layout_name, _document );
        HasUnsavedChanges   = false;
    }

    /// <summary>
    /// The node is restyled and moved to 0,0 only while it is serialised, so the saved layout
    /// starts at the origin. Style, colour and position are restored afterwards.
    /// </summary>
    private void SaveLayoutToDocument( string _layoutName, XmlDocument _document, bool _preview = false )
    {
        var oldStyle = m_currentNode.StyleName;
        var oldColour = m_currentNode.ContentColour;
        var oldLeft = m_currentNode.Left;
        var oldTop = m_currentNode.Top;
        m_currentNode.StyleName = "default_scrollpanel";
        m_currentNode.ContentColour = "#00000000";
        m_currentNode.Left = new GUIAlignmentInput( 0, eGUIAlignmentMode.PIXEL );
        m_currentNode.Top = new GUIAlignmentInput( 0, eGUIAlignmentMode.PIXEL );
        // Preview saves go to a separate document and leave the cache untouched.
        if ( !_preview )
        {
            // The old element is found through the cache or, failing that, by its layout_name
            // attribute among the document element's children, and removed so the re-save leaves
            // no duplicate; Remove does nothing when only the attribute search matched.
            if ( m_actionNodeMap.TryGetValue( m_action, out var layout ) ||
                ( layout = _document.DocumentElement?.ChildNodes.OfType<XmlElement>()
                                  .FirstOrDefault( _e => _e.GetAttribute( "layout_name" ) == _layoutName ) ) != null )
            {
                if ( _document != null && layout != null )
                    layout.ParentNode?.RemoveChild( layout );
                m_actionNodeMap.Remove( m_action );
            }
        }
        try
        {
            // Forces the temporary position and style into the layout before it is saved.
            m_currentNode.DirtyLayout();
            m_currentNode.UpdateLayout( false );
            var node_action = LayoutManager.CreateLayoutNode( _document, new LayoutID( _layoutName ) );
            // A single gadget is saved as the layout root on its own; with several, the root panel
            // is saved around them, which is why Set unwraps a loaded root that is not an
            // IDnDGadgetBase.
            if ( m_currentNode.ChildGadgets.Count == 1 )
                m_currentNode.ChildGadgets[0].Save( node_action, _document );
            else
                m_currentNode.Save( node_action, _document );
            // Any earlier entry for this action was removed above, so Add does not meet an
            // existing key.
            if ( !_preview )
                m_actionNodeMap.Add( m_action, node_action );
        }
        catch
        {
            // The exception is swallowed here, so the restore below still runs after a failed
            // save.
            m_module.ShowPopUp( "GMLVisualMaker_InvalidActionName" );
        }
        m_currentNode.StyleName = oldStyle;
        m_currentNode.ContentColour = oldColour;
        m_currentNode.Left = oldLeft;
        m_currentNode.Top = oldTop;
    }

    public void PreviewLayout( Action<DnDNode>? _getNode = null, Action? _previewEnd = null )
    {
        // Only one preview window is kept; an open one is closed first.
        m_currentPreview?.Close( eWindowCloseReason.PROGRAMMATIC );
        // The preview window layout is only checked to exist with a Window first; the window
        // actually shown is built by CreateNode.
        var gadgets = m_module.Ide.WindowManager.CreateLayout( "DnDMakerPreviewWindow" );
        if ( gadgets == null || !gadgets.Any() )
        {
            m_module.ShowPopUp( "GMLVisualMaker_CantShowPreview" );
            return;
        }
        if ( gadgets[0] is not Window )
        {
            m_module.ShowPopUp( "GMLVisualMaker_CantShowPreview" );
            return;
        }
        // Both calls block on wait(), so the directory exists before the file is written.
        FileSystem.DirectoryExists( EDITOR_CACHE_DIR, ( _result, _data ) =>
        {
            if ( ( FileError ) _result != FileError.SEGOK )
                FileSystem.CreateDirectory( EDITOR_CACHE_DIR ).wait();
        } ).wait();
        // A unique name per preview, so a new preview never collides with a layout registered
        // earlier.
        var layoutName = "dnd-preview-temp-" + Guid.NewGuid();
        var filename = EvdaRenPath.Combine( EDITOR_CACHE_DIR, layoutName + ".xml" );
        var document = LayoutManager.CreateLayoutDocument();
        SaveLayoutToDocument( layoutName, document, true );
        FileSystem.WriteXML(
            filename,
            document,
            ( _result, _data ) =>
            {
                // Runs when the asynchronous write finishes; the error callback below shows the
                // same popup.
                if ( ( FileError ) _result != FileError.SEGOK )
                {
                    m_module.ShowPopUp( "GMLVisualMaker_CantShowPreview" );
                    return;
                }
                LayoutManager.RegisterLayoutFile( filename );
                // While the command runs m_action is null, so BuildToAction and the other members
                // here that check it behave as if no action is loaded; it is restored before the
                // definition is built.
                var old_action = m_action;
                m_action = null;
                Command.execute_object( "dndmaker_savenode", m_module );
                m_action = old_action;
                // The definition copies the action but points at the temporary layout name.
                var def    = new DnDActionDefinition( m_action.ActionName, "DnDMaker", m_action.DisplayName );
                m_action.ToDefinition( def );
                def.LayoutName = layoutName;
                var node = new DnDNode( new EvdaRenStudio.DnD.Actions.DnDAction( def, null ), null, false );
                m_currentPreview = CreateNode( node );
                // Clearing m_currentPreview when closing begins means the next PreviewLayout does
                // not close a window that is already going away; the preview ends once, when the
                // window is destroyed.
                m_currentPreview.OnCloseBegin.DoEveryTime( () =>
                {
                    m_currentPreview = null;
                } );
                // _previewEnd fires once per preview window, when that window is destroyed.
                m_currentPreview.OnDestroyed.DoEveryTime( _guibase => { _previewEnd?.Invoke(); } );
                _getNode?.Invoke( node );
                // The temporary file is deleted after the node has been built from the registered
                // layout.
                FileSystem.DeleteFile( filename );
            },
            ( _error, _message, _data ) => { m_module.ShowPopUp( "GMLVisualMaker_CantShowPreview" ); } );
    }

    /// <summary>
    /// Sizes the window from the root: 20 px wider and taller by the title bar, e.g. a 250 x 150
    /// root with a 24 px title bar gives a 270 x 174 window.
    /// </summary>
    private Window CreateNode( DnDNode _dndNode )
    {
        var window = new Window(
            eWindowFlags.AllowClose        
          | eWindowFlags.AllowMove
          | eWindowFlags.AllowMaximize
          | eWindowFlags.Nonfocusable
          | eWindowFlags.Resizable
        );
        m_module.Ide.WindowManager.SetOwner( window );
        window.LocaliseTitle = _dndNode.Name;
        window.AddChildGadget( _dndNode, true );
        window.Width  = new GUIAlignmentInput( m_currentNode.Width.value  + 20,                                          eGUIAlignmentMode.PIXEL );
        window.Height = new GUIAlignmentInput( m_currentNode.Height.value + window.WindowTitleBar.Height.value, eGUIAlignmentMode.PIXEL );
        m_module.Ide.WindowManager.AddWindow( window );
        m_module.Ide.WindowManager.SetFocus( window );
        return window;
    }

    private void MouseDown( float _mx, float _my, eMouseButtons _buttons )
    {
        if ( m_currentNode == null )
            return;
        // Kept in panel coordinates as the start point for MouseOver's drag deltas.
        m_click.x = _mx;
        m_click.y = _my;
        var parentX = _mx;
        var parentY = _my;
        // The pointer plus the root's offset is converted into the root's child space, the space
        // CursorOverGadget and ClickTarget test against.
        if ( m_currentNode.Left != null ) parentX += m_currentNode.Left.value;
        if ( m_currentNode.Top != null ) parentY += m_currentNode.Top.value;
        m_currentNode.Layout.ConvertRelativePositionToChildSpace( parentX, parentY, out parentX, out parentY );
        // A press on a handle of the current selection keeps that selection and starts a resize
        // even when another gadget lies under the pointer.
        if ( SelectedGadget != null )
        {
            m_clicked        = true;
            m_resizeAnchors = CheckMouseOverResizeEdge( _mx - m_currentNode.Left.value, _my - m_currentNode.Top.value );
            if ( m_resizeAnchors != eResizeFlags.E_NONE )
                return;
        }
        GUIBase go = null;
        // Every child is tested and the last one containing the point wins; inside a stack panel
        // ClickTarget picks the innermost stacked gadget.
        foreach ( var child in m_currentNode.ChildGadgets )
        {
            if (    !child.RequestDisabled
                 && CursorOverGadget( child, parentX, parentY ) )
                go = ClickTarget( parentX, parentY, child ) ?? child;
        }
        if ( go != null )
        {
            SelectedGadget  = go;
            m_clicked        = true;
            // m_anchors still hold the previous selection's handles until the next render, so this
            // only finds a handle where those old rectangles contain the point.
            m_resizeAnchors = CheckMouseOverResizeEdge( _mx - m_currentNode.Left.value, _my - m_currentNode.Top.value );
            if ( OnGadgetSelected.HasListeners ) OnGadgetSelected.Throw( go as IDnDGadgetBase );
            return;
        }
        // Nothing was hit: the root becomes the selection, and a press on its handles resizes the
        // root.
        m_resizeAnchors = CheckMouseOverResizeEdge( _mx - m_currentNode.Left.value, _my - m_currentNode.Top.value );
        m_clicked       = true;
        SelectedGadget  = m_currentNode;
        if ( OnGadgetDeselected.HasListeners ) OnGadgetDeselected.Throw();
    }

    /// <summary>
    /// Returns null for anything but a DnDStackPanel, letting the caller fall back to the gadget
    /// itself; the first enabled stacked child under the point wins, searching nested stack panels
    /// recursively.
    /// </summary>
    private GUIBase ClickTarget( float _mx, float _my, GUIBase _gadget )
    {
        if ( _gadget is not DnDStackPanel stackPanel ) return null;
        GUIBase go = null;
        foreach ( var child in stackPanel.StackedGadgets )
        {
            if ( !child.RequestDisabled && CursorOverGadget( child, _mx, _my ) )
            {
                if ( child is DnDStackPanel )
                {
                    go = ClickTarget( _mx, _my, child ) ?? child;
                    break;
                }
                go = child;
                break;
            }
        }
        return go;
    }

    /// <summary>
    /// Ends the drag; listeners hear about every release on a non-root selection, including a click
    /// without movement.
    /// </summary>
    private void MouseUp( float _mousex, float _mousey, eMouseButtons _buttons )
    {
        if ( m_currentNode == null )
            return;
        m_clicked     = false;
        if ( OnGadgetUpdated.HasListeners && SelectedGadget != m_currentNode )
            OnGadgetUpdated.Throw( SelectedGadget );
    }

    private void MouseOver( float _mx, float _my, eMouseButtons _buttons )
    {
        if ( m_currentNode == null )
            return;
        // Hovering only changes the cursor shape to match the handle under the pointer.
        if ( !m_clicked )
        {
            m_currentNode.Layout.ConvertRelativePositionToChildSpace( _mx, _my, out _mx, out _my );
            m_resizeAnchors = CheckMouseOverResizeEdge( _mx, _my );
            SetCursorByAnchor();
            return;
        }
        // Delta since the last processed step; e.g. a press at x 100 followed by moves to 104 and
        // 107 applies +4 and then +3.
        var offsetx = _mx - m_click.x;
        var offsety = _my - m_click.y;
        if ( offsetx == 0 && offsety == 0 )
            return;
        // Moving clears Right and Bottom so Left and Top alone decide the position, which is then
        // shifted by the delta, e.g. Left 40 and a move of +12 gives 52.
        if ( m_resizeAnchors == eResizeFlags.E_NONE )
        {
            if ( SelectedGadget.Right != null )
                SelectedGadget.Right = null;
            if ( SelectedGadget.Bottom != null )
                SelectedGadget.Bottom = null;
            SelectedGadget.Left = SelectedGadget.Left != null
                ? new GUIAlignmentInput( SelectedGadget.Left.value + offsetx, eGUIAlignmentMode.PIXEL)
                : new GUIAlignmentInput( offsetx, eGUIAlignmentMode.PIXEL);
            SelectedGadget.Top  = SelectedGadget.Top != null
                ? new GUIAlignmentInput( SelectedGadget.Top.value + offsety, eGUIAlignmentMode.PIXEL)
                : new GUIAlignmentInput( offsety, eGUIAlignmentMode.PIXEL );
        }
        else
        {
            // Top and Bottom exclude each other, as do Left and Right; a corner changes both axes
            // when its flag value includes the matching edge flags.
            if ( m_resizeAnchors.HasFlag( eResizeFlags.TOP ) )
            {
                // A null or percentage height is first replaced by the gadget's current pixel
                // height so the delta can be added to it.
                if ( SelectedGadget.Height == null || SelectedGadget.Height.mode == eGUIAlignmentMode.PERCENTAGE )
                {
                    var bounds= GetGadgetBounds( SelectedGadget );
                    SelectedGadget.Height = new GUIAlignmentInput( bounds.h, eGUIAlignmentMode.PIXEL );
                }
                // The top edge moves Top by the delta and shrinks Height by it, keeping the bottom
                // edge in place; e.g. Top 10, Height 60 and a delta of -5 give Top 5, Height 65.
                // The step is skipped unless the new height stays above MinResizeY.
                if ( SelectedGadget.Height.value - offsety > m_settings.MinResizeY )
                {
                    SelectedGadget.Top = new GUIAlignmentInput( ( float ) Math.Floor( ( SelectedGadget.Top?.value ?? 0 ) + offsety ), eGUIAlignmentMode.PIXEL );
                    SelectedGadget.Height = new GUIAlignmentInput( ( float ) Math.Floor( SelectedGadget.Height.value - offsety ), eGUIAlignmentMode.PIXEL );
                }
            }
            else if ( m_resizeAnchors.HasFlag( eResizeFlags.BOTTOM ) )
            {
                if ( SelectedGadget.Height == null || SelectedGadget.Height.mode == eGUIAlignmentMode.PERCENTAGE )
                {
                    var bounds = GetGadgetBounds( SelectedGadget );
                    SelectedGadget.Height = new GUIAlignmentInput( bounds.h, eGUIAlignmentMode.PIXEL );
                }
                // The bottom edge changes only Height, floored, e.g. 60 plus 7.6 gives 67, again
                // only above MinResizeY.
                if (SelectedGadget.Height.value + offsety > m_settings.MinResizeY)
                    SelectedGadget.Height = new GUIAlignmentInput( ( float ) Math.Floor( SelectedGadget.Height.value + offsety ), eGUIAlignmentMode.PIXEL );
            }
            if ( m_resizeAnchors.HasFlag( eResizeFlags.LEFT ) )
            {
                if ( SelectedGadget.Width == null || SelectedGadget.Width.mode == eGUIAlignmentMode.PERCENTAGE )
                {
                    var bounds = GetGadgetBounds( SelectedGadget );
                    SelectedGadget.Width = new GUIAlignmentInput( bounds.w, eGUIAlignmentMode.PIXEL );
                }
                // Same rule as the top edge on the x axis: Left moves by the delta and Width
                // shrinks by it, above MinResizeX only.
                if ( SelectedGadget.Width.value - offsetx > m_settings.MinResizeX )
                {
                    SelectedGadget.Left = new GUIAlignmentInput( ( float ) Math.Floor( ( SelectedGadget.Left?.value ?? 0 ) + offsetx ), eGUIAlignmentMode.PIXEL );
                    SelectedGadget.Width = new GUIAlignmentInput( ( float ) Math.Floor( SelectedGadget.Width.value - offsetx ), eGUIAlignmentMode.PIXEL );
                }
            }
            else if ( m_resizeAnchors.HasFlag( eResizeFlags.RIGHT ) )
            {
                if ( SelectedGadget.Width == null || SelectedGadget.Width.mode == eGUIAlignmentMode.PERCENTAGE )
                {
                    var bounds = GetGadgetBounds( SelectedGadget );
                    SelectedGadget.Width = new GUIAlignmentInput( bounds.w, eGUIAlignmentMode.PIXEL );
                }
                if ( SelectedGadget.Width.value + offsetx > m_settings.MinResizeX )
                    SelectedGadget.Width = new GUIAlignmentInput( ( float ) Math.Floor( SelectedGadget.Width.value + offsetx ), eGUIAlignmentMode.PIXEL );
            }
        }
        // Updated even when a size limit rejected the step, so the rejected movement is dropped
        // instead of building up.
        m_click.x         = _mx;
        m_click.y         = _my;
        m_panel.RequireRender = true;
        m_panel.DirtyLayout();
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// The root cannot be removed. The removed gadget is returned as IDnDGadgetBase, or null if it
    /// is not one, and the selection falls back to the root; any exception during removal yields
    /// null.
    /// </summary>
    public IDnDGadgetBase RemoveSelectedGadget()
    {
        if ( SelectedGadget == null || SelectedGadget == m_currentNode )
            return null;
        try
        {
            var node = SelectedGadget as IDnDGadgetBase;
            SelectedGadget.RemoveFromParent();
            SelectedGadget.Destroy();
            SelectedGadget    = null;
            HasUnsavedChanges = true;
            return node;
        }
        catch
        {
            return null;
        }
    }

    public GUIBase GetSelectedGadget() => SelectedGadget;

    /// <summary>
    /// Corners share the two diagonal cursors and edges the vertical or horizontal one; no handle
    /// gives an empty name. At most one cursor is pushed: a different name pops the current one,
    /// and a new one is pushed only when none is active and the name is not empty.
    /// </summary>
    private void SetCursorByAnchor()
    {
        var cursor = string.Empty;
        switch ( m_resizeAnchors )
        {
            case eResizeFlags.TOP_LEFT:
            case eResizeFlags.BOTTOM_RIGHT:
                cursor = m_settings.DiagonalTopLeftCursor;
                break;
            case eResizeFlags.TOP_RIGHT:
            case eResizeFlags.BOTTOM_LEFT:
                cursor = m_settings.DiagonalBottomLeftCursor;
                break;
            case eResizeFlags.TOP:
            case eResizeFlags.BOTTOM:
                cursor = m_settings.VerticalCursor;
                break;
            case eResizeFlags.LEFT:
            case eResizeFlags.RIGHT:
                cursor = m_settings.HorizontalCursor;
                break;
        }
        if ( cursor != m_currentCursor && m_cursorId != -1 )
        {
            m_module.Ide.WindowManager.RemoveCursor( m_cursorId );
            m_cursorId = -1;
        }
        if ( m_cursorId != -1 || string.IsNullOrEmpty( cursor ) )
            return;
        m_cursorId     = m_module.Ide.WindowManager.AddCursor( cursor );
        m_currentCursor = cursor;
    }

    /// <summary>
    /// Open preview window, cleared as soon as it begins closing.
    /// </summary>
    private Window m_currentPreview;

    /// <summary>
    /// Draws the red warning when the action cannot regenerate its layout, then the selection
    /// outline and handles, refreshing m_anchors for the following mouse events.
    /// </summary>
    private void RenderGizmos( TimeSpan _deltatime, rect _contentarea )
    {
        if ( m_action != null && !m_action.CanRegenerateLayout )
            TextRenderer.DrawText( Language.GetString( "GMLVisualMaker_CantRegenerateAction" ), 5, 5, EvdaRenStudio.IDE.Font, eFontAlign.LEFT, eFontAlign.TOP, Colour.Red );
        if ( SelectedGadget == null || SelectedGadget.Destroyed ) return;
        var area = GetGadgetBounds( SelectedGadget );
        var builder = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.LINE_LIST, 8, "DnDMaker Gizmos" );
        m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin( area.left, area.top, out var x1, out var y1 );
        m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin( area.right, area.bottom, out var x2, out var y2 );
        // Each edge line is shortened by AnchorRadius at both ends so it meets the corner squares;
        // e.g. with left 10, right 110 and radius 4 the top line runs from x 14 to 106. Its hit
        // rectangle is a band 2 x AnchorRadius thick spanning the whole edge.
        builder.AddXYC( area.left  + m_settings.AnchorRadius, area.top, m_settings.HighlightColor );
        builder.AddXYC( area.right - m_settings.AnchorRadius, area.top, m_settings.HighlightColor );
        m_anchors[( int ) AnchorArray.Top] = new rect( x1, y1 - m_settings.AnchorRadius, x2, y1 + m_settings.AnchorRadius );
        builder.AddXYC( area.right, area.top + m_settings.AnchorRadius, m_settings.HighlightColor );
        builder.AddXYC( area.right, area.bottom - m_settings.AnchorRadius, m_settings.HighlightColor );
        m_anchors[( int ) AnchorArray.Right] = new rect( x2 - m_settings.AnchorRadius, y1, x2 + m_settings.AnchorRadius, y2 );
        builder.AddXYC( area.right - m_settings.AnchorRadius, area.bottom, m_settings.HighlightColor );
        builder.AddXYC( area.left  + m_settings.AnchorRadius, area.bottom, m_settings.HighlightColor );
        m_anchors[( int ) AnchorArray.Bottom] = new rect( x1, y2 - m_settings.AnchorRadius, x2, y2 + m_settings.AnchorRadius );
        builder.AddXYC( area.left, area.bottom - m_settings.AnchorRadius, m_settings.HighlightColor );
        builder.AddXYC( area.left, area.top    + m_settings.AnchorRadius, m_settings.HighlightColor );
        m_anchors[( int ) AnchorArray.Left] = new rect( x1 - m_settings.AnchorRadius, y1, x1 + m_settings.AnchorRadius, y2 );
        RenderAnchorGizmo( area.left,  area.top,    builder, AnchorArray.TopLeft );
        RenderAnchorGizmo( area.right, area.top,    builder, AnchorArray.TopRight );
        RenderAnchorGizmo( area.right, area.bottom, builder, AnchorArray.BottomRight );
        RenderAnchorGizmo( area.left,  area.bottom, builder, AnchorArray.BottomLeft );
        builder.End();
    }
    
    /// <summary>
    /// Returns a gadget's area in panel space, using its pixel size where it has one.
    /// </summary>
    private rect GetGadgetBounds( GUIBase _gadget )
    {
        // A gadget without a parent is attached to the root first, so computing bounds can change
        // the layout tree.
        if ( _gadget.parent == null ) m_currentNode.AddChildGadget( _gadget );
        // Start values for the min/max accumulation that CalculateBounds fills in.
        float[] bounds = [ float.MaxValue, float.MaxValue, float.MinValue, float.MinValue ];
        GUILayout.CalculateBounds( new List<GUIBase>() { _gadget }, eGUIArea.ALL, bounds );
        var area = new rect( bounds[0], bounds[1], bounds[2], bounds[3] );
        // Child bounds are shifted by the root's offset inside the panel; the root's own bounds
        // are not.
        if ( _gadget != m_currentNode )
        {
            area.x += m_currentNode.Left.value;
            area.y += m_currentNode.Top.value;
        }
        OverridePixelSize( area, _gadget );
        // Walks every ancestor, adding Left, Top and the left margin only for DnDStackPanel
        // ancestors.
        while ( _gadget != null && _gadget.parent != null )
        {
            _gadget = _gadget.parent;
            if ( _gadget is not DnDStackPanel )
                continue;
            if ( _gadget.Left != null ) area.x += _gadget.Left.value;
            if ( _gadget.Top != null ) area.y  += _gadget.Top.value;
            if ( _gadget.MarginLeft != null ) area.x += _gadget.MarginLeft.value;
        }
        return area;
    }

    /// <summary>
    /// Draws a square of side 2 x AnchorRadius centred on a corner as four line pairs and stores
    /// its converted rectangle at the given AnchorArray index.
    /// </summary>
    private void RenderAnchorGizmo( float _x, float _y, PrimitiveBuilder<VertexFormatXYC> _builder, AnchorArray _anchorNumber )
    {
        var left = _x - m_settings.AnchorRadius;
        var right = _x + m_settings.AnchorRadius;
        var top = _y - m_settings.AnchorRadius;
        var bottom = _y + m_settings.AnchorRadius;
        m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin( left, top, out var x1, out var y1 );
        m_currentNode.Layout.ConvertRelativePositionToGadgetOrigin( right, bottom, out var x2, out var y2 );
        m_anchors[( int ) _anchorNumber] = new rect( x1, y1, x2, y2 );
        _builder.AddXYC( _x - m_settings.AnchorRadius, _y - m_settings.AnchorRadius, m_settings.AnchorColor );
        _builder.AddXYC( _x + m_settings.AnchorRadius, _y - m_settings.AnchorRadius, m_settings.AnchorColor );
        _builder.AddXYC( _x + m_settings.AnchorRadius, _y - m_settings.AnchorRadius, m_settings.AnchorColor );
        _builder.AddXYC( _x + m_settings.AnchorRadius, _y + m_settings.AnchorRadius + 1, m_settings.AnchorColor );
        _builder.AddXYC( _x + m_settings.AnchorRadius, _y + m_settings.AnchorRadius, m_settings.AnchorColor );
        _builder.AddXYC( _x - m_settings.AnchorRadius, _y + m_settings.AnchorRadius, m_settings.AnchorColor );
        _builder.AddXYC( _x - m_settings.AnchorRadius, _y + m_settings.AnchorRadius, m_settings.AnchorColor );
        _builder.AddXYC( _x - m_settings.AnchorRadius, _y - m_settings.AnchorRadius, m_settings.AnchorColor );
    }

    /// <summary>
    /// Every drop targets the root, whatever the pointer position.
    /// </summary>
    private GUIBase PreviewDropTarget( List<GUIBase> _draggadgets, float _mousex, float _mousey ) =>
        m_currentNode;

    /// <summary>
    /// Only tree nodes whose Tag is a gadget factory create anything; each new gadget is placed at
    /// the drop point converted into the root's child space.
    /// </summary>
    private void GadgetDropped( List<GUIBase> _draggadgets, float _mousex, float _mousey )
    {
        foreach ( var node in _draggadgets.OfType<TreeViewNode>() )
        {
            if ( node.Tag is not Func<IDnDGadgetBase> { } callback )
                continue;
            var gadget = callback();
            m_currentNode.Layout.ConvertRelativePositionToChildSpace( _mousex, _mousey, out var x, out var y );
            ( ( GUIBase ) gadget ).Left = new GUIAlignmentInput( x, eGUIAlignmentMode.PIXEL );
            ( ( GUIBase ) gadget ).Top = new GUIAlignmentInput( y, eGUIAlignmentMode.PIXEL );
            AddGadget( gadget );
        }
    }

    /// <summary>
    /// Accepts only non-empty drags made entirely of tree nodes; the Tag is checked later by
    /// GadgetDropped, which skips nodes without a factory.
    /// </summary>
    private bool
        WillAcceptDrag( List<GUIBase> _draggadgets, float _mousex, float _mousey ) =>
        _draggadgets.Any() && _draggadgets.All( _g => _g is TreeViewNode );

    /// <summary>
    /// Non-GUIBase input is ignored. With _clear the root takes the gadget's size while existing
    /// children are kept; the gadget becomes the selection and both added and selected listeners
    /// fire.
    /// </summary>
    public void AddGadget( IDnDGadgetBase _gadget, bool _clear = false )
    {
        if ( _gadget is not GUIBase gadget ) return;
        DisableMouseEvents( gadget );
        m_currentNode.AddChildGadget( gadget );
        if ( _clear )
            ResizeNode( gadget.Width.value, gadget.Height.value );
        SelectedGadget    = gadget;
        if ( OnGadgetAdded.HasListeners ) OnGadgetAdded.Throw( _gadget );
        if ( OnGadgetSelected.HasListeners ) OnGadgetSelected.Throw( _gadget );
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Recurses through both the ChildGadgets and Gadgets collections so no nested gadget keeps
    /// handling the mouse.
    /// </summary>
    private void DisableMouseEvents( GUIBase _guibase )
    {
        _guibase.HandleMouseEvents = false;
        if ( _guibase.ChildGadgets != null ) foreach ( var child in _guibase.ChildGadgets ) DisableMouseEvents( child );
        if ( _guibase.Gadgets != null ) foreach ( var child in _guibase.Gadgets ) DisableMouseEvents( child );
    }

    /// <summary>
    /// The point counts when inside the gadget's bounds or, for the current selection, when it lies
    /// on one of its handles, which reach AnchorRadius beyond the bounds.
    /// </summary>
    private bool CursorOverGadget( GUIBase _gadget, float _mousex, float _mousey )
    {
        var area = GetGadgetBounds( _gadget );
        OverridePixelSize( area, _gadget );
        if ( area.Contains( new point( _mousex, _mousey ) ) )
            return true;
        return SelectedGadget == _gadget && CheckMouseOverResizeEdge( _mousex - m_currentNode.Left.value, _mousey - m_currentNode.Top.value ) != eResizeFlags.E_NONE;
    }

    /// <summary>
    /// Returns the flag of the first rectangle in m_anchors that contains the point, or E_NONE when
    /// none does.
    /// </summary>
    private eResizeFlags CheckMouseOverResizeEdge( float _mousex, float _mousey )
    {
        var flags = eResizeFlags.E_NONE;
        var point = new point( _mousex, _mousey );
        for ( int i = 0; i < m_anchors.Length; i++ )
        {
            var rect = m_anchors[i];
            if ( rect == null || !rect.Contains( point ) )
                continue;
            switch ( i )
            {
                case ( int ) AnchorArray.TopLeft:
                    flags = eResizeFlags.TOP_LEFT;
                    break;
                case ( int ) AnchorArray.TopRight:
                    flags = eResizeFlags.TOP_RIGHT;
                    break;
                case ( int ) AnchorArray.BottomRight:
                    flags = eResizeFlags.BOTTOM_RIGHT;
                    break;
                case ( int ) AnchorArray.BottomLeft:
                    flags = eResizeFlags.BOTTOM_LEFT;
                    break;
                case ( int ) AnchorArray.Left:
                    flags = eResizeFlags.LEFT;
                    break;
                case ( int ) AnchorArray.Top:
                    flags = eResizeFlags.TOP;
                    break;
                case ( int ) AnchorArray.Right:
                    flags = eResizeFlags.RIGHT;
                    break;
                case ( int ) AnchorArray.Bottom:
                    flags = eResizeFlags.BOTTOM;
                    break;
            }
            return flags;
        }
        return eResizeFlags.E_NONE;
    }

    /// <summary>
    /// rect is a reference type here, so the caller's area is changed in place.
    /// </summary>
    private void OverridePixelSize( rect _area, GUIStyle _gadget )
    {
        if ( _gadget.Width != null && _gadget.Width.mode == eGUIAlignmentMode.PIXEL )
            _area.w = _gadget.Width.value;
        if ( _gadget.Height != null && _gadget.Height.mode == eGUIAlignmentMode.PIXEL )
            _area.h = _gadget.Height.value;
    }

    /// <summary>
    /// Indexes m_anchors, whose size must match the count here; the corners come first, so
    /// CheckMouseOverResizeEdge finds a corner before the edges it overlaps.
    /// </summary>
    private enum AnchorArray : byte
    {
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft,
        Left,
        Top,
        Right,
        Bottom
    }
}
